/*
 * Exercises the networking layer directly, without a running Tiger. It covers Broker routing from
 * a path to a method, TeroClient against TeroSocket, fclient against a hand-written HTTP peer, and
 * WebSocket handshakes and frames. Serve opens a loopback listener on a free port, accepts one
 * socket on a background task and passes it to a handler, so each test plays both ends of one
 * connection. The constructor registers this assembly's Broker classes before each test, so
 * GobBroker and Routes.Action can be reached by path.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using g;
using Gob;
using Gob.Net;
using Jalmevik;
using Jalmevik.FWS;
using Tero;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>
    /// Echo writes back the body and header k. Plain is marked NeedInit = false and reports whether
    /// OnLoad ran; the Tero test expects plain, so OnLoad does not run for it. Fail throws so the
    /// error answer can be checked.
    /// </summary>
    public class GobBroker : Broker
    {
        bool _loaded;
        protected internal override void OnLoad() { _loaded = true; }
        public void Echo() { Response.Write("echo:" + Request.Body + ":" + Request.Headers["k"]); }
        [ActionConfig(NeedInit = false)]
        public void Plain() { Response.Write(_loaded ? "loaded" : "plain"); }
        public void Fail() { throw new InvalidOperationException("boom"); }
    }

    [Collection("Broker routes of the test assembly")]
    public class GobTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public GobTests() { Broker._catch_asm(typeof(GobTests).Assembly); }

        // one loopback connection, handed to the tree's class as the missing listener would
        static int Serve(Action<Socket> handler)
        {
            // Port 0 lets the system pick a free port. The listener stops right after its one
            // accept, and the port is returned before that accept happens, which works because
            // Start already queues incoming connections.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Task.Run(() => { var s = l.AcceptSocket(); l.Stop(); handler(s); });
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        static TeroClient Tero()
        {
            // TeroSocket.Handle serves the accepted socket as a TERO request source while the
            // client talks to it.
            var c = new TeroClient { ReadTimeout = 10 };
            c.Connect("127.0.0.1", Serve(s => new TeroSocket().Handle(s, RequestFrom.TERO)));
            return c;
        }

        [Fact]
        public void TeroClientIsAnsweredByTeroSocket()
        {
            using (var c = Tero())
            {
                // Routes match whatever their case: the same actions are reached as
                // /Tiger/Tests/GobBroker/... and in lower case.
                var r = c.GetResponse("/Tiger/Tests/GobBroker/Echo", new System.Collections.Specialized.NameValueCollection { ["k"] = "v" }, "你好");
                Assert.Equal(TeroStatusCode.Success, r.StatusCode);
                Assert.Equal("echo:你好:v", r.Body);
                Assert.Equal("plain", c.GetString("/tiger/tests/gobbroker/plain", null));
                // a 404 and a failing action leave the connection usable
                Assert.Equal(TeroStatusCode.NotFound, c.GetResponse("NoSuchAction", "unread body").StatusCode);
                // A miss whose body the server never reads, then a throwing action, must not break
                // framing: the echo after them still gets its answer on the same connection.
                r = c.GetResponse("/tiger/tests/gobbroker/fail", "");
                Assert.Equal(TeroStatusCode.ServerError, r.StatusCode);
                // The thrown exception's message comes back as the message field of a JSON body
                // with a ServerError status.
                Assert.Equal("boom", xjson.dictify(r.Body).GetString("message"));
                // With no headers and an empty body, Echo writes echo followed by two empty
                // fields.
                Assert.Equal("echo::", c.GetString("/tiger/tests/gobbroker/echo", null));
                // files go deflated; the path may hold capitals, config files are refused
                File.WriteAllText(Path.Combine(Dir, "GobTest.File.txt"), "Tero 文件");
                File.WriteAllText(Path.Combine(Dir, "GobTest.ini"), "[Main]");
                var o = Path.GetTempFileName();
                // GetFile takes an extension and a name with capitals, and ReadFile writes the
                // received content to the temp file o for comparison.
                c.GetFile("txt", "GobTest.File.txt").ReadFile(o);
                Assert.Equal("Tero 文件", File.ReadAllText(o));
                Assert.Throws<Exception>(() => c.GetFile("ini", "GobTest.ini").ReadFile(o));
            }
        }

        [Fact]
        public void BrokerRoutesAPathToAMethod()
        {
            // Route keys are stored in lower case, and the class named Action gives
            // /server/token/getfile rather than a path from its namespace.
            Assert.True(Broker._methods.ContainsKey("/server/token/getfile"));
            var ctx = new fcontext();
            ctx.Request._rawBody = Encoding.UTF8.GetBytes("b");
            ctx.Request.Headers["k"] = "h";
            // Invoke runs without a socket: an fcontext supplies the raw body and headers, and the
            // answer is read back from its MemoryStream.
            Assert.True(Broker.Invoke("/Tiger/Tests/GobBroker/Echo", new HttpBrokerRequest(ctx.Request), new HttpBrokerResponse(ctx.Response)));
            Assert.Equal("echo:b:h", Encoding.UTF8.GetString(((MemoryStream)ctx.Response.OutputStream).ToArray()));
            // An unknown path returns false even with null request and response, so the lookup
            // fails before either is used.
            Assert.False(Broker.Invoke("/tiger/tests/gobbroker/nothing", null, null));
        }

        // a loopback FWS peer: unzips the form and answers status + body(request line|form)
        static Tuple<bool, string> Post(string status, Func<string, byte[]> body)
        {
            var port = Serve(s =>
            {
                using (var ns = new NetworkStream(s, true))
                {
                    // Reads header lines up to the blank line, then exactly Content-Length bytes,
                    // looping because Read may return fewer.
                    string line, head = "";
                    while ((line = ns.read_line(Encoding.ASCII)) != "") head += line + "\n";
                    var req = new byte[int.Parse(System.Text.RegularExpressions.Regex.Match(head, @"Content-Length: (\d+)").Groups[1].Value)];
                    for (int n = 0; n < req.Length;) n += ns.Read(req, n, req.Length - n);
                    var form = new MemoryStream();
                    // fclient sends the body ioniz1-encoded, and unioniz1 turns it back into the
                    // form text that the handler echoes after the request line.
                    fencodings.unioniz1(new MemoryStream(req), form);
                    var b = body(head.Split('\n')[0] + "|" + Encoding.UTF8.GetString(form.ToArray()));
                    // The reply is always labelled ioniz1, so a body in another encoding shows how
                    // fclient handles a failed decode.
                    var rh = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Encoding: ioniz1\r\nContent-Length: " + b.Length + "\r\n\r\n");
                    ns.Write(rh, 0, rh.Length);
                    ns.Write(b, 0, b.Length);
                }
            });
            using (var c = new fclient("127.0.0.1", port))
            {
                c.Connect();
                return c.PostString("Hello", new xdicstring { ["a"] = "1 2" });
            }
        }

        static byte[] Ioniz1(string text)
        {
            var o = new MemoryStream();
            fencodings.ioniz1(new MemoryStream(Encoding.UTF8.GetBytes(text)), o);
            return o.ToArray();
        }

        [Fact]
        public void FclientPostsAndReadsTheReply()
        {
            // In the round trip, the form value 1 2 arrives URL-encoded as 1+2 at
            // /Server/Token/Hello. A 500 gives false with the decoded body, and a 200 whose body
            // fails to decode gives false.
            Assert.Equal(Tuple.Create(true, "re:POST /Server/Token/Hello HTTP/1.1|a=1+2"), Post("200 OK", t => Ioniz1("re:" + t)));
            Assert.Equal(Tuple.Create(false, "bad"), Post("500 Internal Server Error", t => Ioniz1("bad")));
            Assert.False(Post("200 OK", t => Encoding.ASCII.GetBytes("PK not a zip")).Item1);
        }

        [Fact]
        public void WebSocketConnectionsExchangeFrames()
        {
            var port = Serve(s =>
            {
                // If the handshake fails the handler returns at once, and the test's wait below
                // then times out.
                if (!WebSocket.ServerShake(s, null)) return;
                var sc = WebSocketServerConnection.Attach(s);
                sc.OnText = (x, t) => x.Send("echo:" + t);
                sc.Handle();
            });
            var got = new TaskCompletionSource<string>();
            var cc = new WebSocketClientConnection();
            // 300 characters exceed the 7-bit length field, so the frame uses the 16-bit extended
            // length; the client sends Close after the first text it receives.
            cc.OnOpen = x => x.Send(new string('w', 300));
            cc.OnText = (x, t) => { got.TrySetResult(t); x.Send(WebSocketOpCode.Close, null, 0, 0); };
            cc.Connect("ws://127.0.0.1:" + port + "/chat");
            new Thread(cc.Handle) { IsBackground = true }.Start();
            // Handle runs on a background thread, so a hang fails this ten-second wait instead of
            // blocking the run.
            Assert.True(got.Task.Wait(10000));
            Assert.Equal("echo:" + new string('w', 300), got.Task.Result);
        }

        [Fact]
        public void WebSocketFramesAndShake()
        {
            // The accept value is the base64 SHA-1 of the key joined with the protocol's fixed
            // GUID, as RFC 6455 defines.
            var resp = WebSocket.ServerShake("GET / HTTP/1.1\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", resp);
            Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n\r\n", resp);

            var data = new byte[70000];
            new Random(1).NextBytes(data);
            // a 101 longer than 1 KB with a masked 64-bit-length frame in the same packet, then a header with a negative length
            var port = Serve(s =>
            {
                WebSocket.ReadHttpRequest(s);
                // The 1500-character cookie pushes the 101 past 1 KB, and the frame follows in the
                // same send. ClientShake must therefore stop at the end of the headers and leave
                // the frame bytes for ReadHeader.
                var ok = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nSet-Cookie: " + new string('c', 1500) + "\r\n\r\n");
                var frame = WebSocket.BuildFrame(WebSocketOpCode.Binary, true, data, 0, data.Length);
                var both = new byte[ok.Length + frame.Length];
                ok.CopyTo(both, 0);
                frame.CopyTo(both, ok.Length);
                s.Send(both);
                // The eight 255 bytes make a 64-bit length with every bit set, negative as a
                // signed number; ReadHeader must return false for it.
                s.Send(new byte[] { 0x82, 0x7f, 255, 255, 255, 255, 255, 255, 255, 255 });
                s.Close();
            });
            using (var s = SocketEx.Connect("127.0.0.1", port))
            {
                Assert.True(WebSocket.ClientShake(s, new Uri("ws://127.0.0.1/")));
                Assert.True(WebSocket.ReadHeader(s, out var fin, out var op, out var mask, out var len));
                // 70000 exceeds 65535, so this frame uses the 64-bit length form; it arrives
                // masked and its payload matches byte for byte.
                Assert.True(fin && op == WebSocketOpCode.Binary && mask != null && len == data.Length);
                Assert.True(WebSocket.ReadPayload(s, len, mask, out var payload));
                Assert.Equal(data, payload);
                Assert.False(WebSocket.ReadHeader(s, out fin, out op, out mask, out len));
            }
        }
    }

    namespace Routes
    {
        // a type named Action is routed under /Server/Token/
        public class Action : Broker
        {
            /// <summary>
            /// Sends the file named by the FileName header, taken relative to the base directory.
            /// </summary>
            public void GetFile() { Response.WriteFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Request.Headers["FileName"])); }
        }
    }
}

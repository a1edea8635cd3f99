/*
 * Peer is a minimal HTTP server on loopback. The system picks its port, and one background thread
 * accepts connections one at a time. For each connection it reads the request line, the headers
 * and a body of Content-Length bytes. It passes the path, headers and body to answer, writes the
 * status and body back, and closes the connection. FreePort starts a Peer and stops it at once to
 * obtain a port with no listener. The tests drive HttpConnection against canned answers and
 * against such an empty port.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Jalmevik;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>An HTTP peer on 127.0.0.1: one request per connection, answered with answer(path, headers, body).</summary>
    class Peer : IDisposable
    {
        readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        public readonly int Port;

        public static int FreePort()
        {
            using (var p = new Peer(null)) return p.Port;
        }

        public Peer(Func<string, NameValueCollection, string, (int, string)> answer)
        {
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            // A background thread does not keep the test process alive after the tests end.
            new Thread(() =>
            {
                while (true)
                {
                    Socket s;
                    // Once Stop is called, AcceptSocket throws and the thread ends.
                    try { s = l.AcceptSocket(); } catch { return; }
                    try
                    {
                        // The true argument makes the stream own the socket, so closing the stream
                        // also closes the socket.
                        var ns = new NetworkStream(s, true);
                        var r = new BinaryReader(ns);
                        // Reads characters up to '\n' and drops '\r', so CRLF lines come back
                        // without their terminators.
                        Func<string> line = () => { var sb = new StringBuilder(); char c; while ((c = r.ReadChar()) != '\n') if (c != '\r') sb.Append(c); return sb.ToString(); };
                        // In "POST /path HTTP/1.1" the second token is the path, including any
                        // query.
                        string path = line().Split(' ')[1], h;
                        var headers = new NameValueCollection();
                        while ((h = line()) != "") headers[h.Substring(0, h.IndexOf(':'))] = h.Substring(h.IndexOf(':') + 1).Trim();
                        // A request without Content-Length is taken to have an empty body.
                        string body = Encoding.UTF8.GetString(r.ReadBytes(int.Parse(headers["Content-Length"] ?? "0")));
                        var a = answer(path, headers, body);
                        byte[] b = Encoding.UTF8.GetBytes(a.Item2);
                        // Status text is "OK" only for 200 and "Error" otherwise; Connection:
                        // close matches the one request per connection.
                        byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {a.Item1} {(a.Item1 == 200 ? "OK" : "Error")}\r\nContent-Length: {b.Length}\r\nConnection: close\r\n\r\n");
                        ns.Write(head, 0, head.Length);
                        ns.Write(b, 0, b.Length);
                        ns.Close();
                    }
                    catch { s.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { l.Stop(); }
    }

    public class RemoteClientTests
    {
        [Fact]
        public void HttpConnection_posts_actions_and_fetches_files_from_a_loopback_peer()
        {
            // Only GetString and GetFile are answered with 200; any other path gets a 500 whose
            // JSON names an exception type and message.
            using (var peer = new Peer((path, h, body) =>
                path == "/Server/Token/GetString" ? (200, "pong") :
                path == "/Server/Token/GetFile" ? (200, "file-body") :
                (500, "{\"type\":\"Jalmevik.ServerWarningException\",\"message\":\"无此命令\"}")))
            {
                using (var c = new HttpConnection())
                {
                Assert.True(c.Connect("127.0.0.1", peer.Port));
                Assert.Equal("pong", c.GetString("select 1"));
                string local = Path.GetTempFileName();
                // GetFile writes the peer's body into the local file.
                Assert.True(c.GetFile("TEMP", "a.txt", local));
                Assert.Equal("file-body", File.ReadAllText(local));
                // GetSQLResult reaches an unanswered path, so it gets the 500, returns "" and
                // keeps the parsed exception in ex and ErrorMessage.
                Assert.Equal("", c.GetSQLResult("select 2"));
                Assert.IsType<ServerWarningException>(c.ex);
                Assert.Equal("无此命令", c.ErrorMessage);
                }
            }
        }

        [Fact]
        public void HttpConnection_reports_a_peer_that_is_not_there()
        {
            // Nothing listens on the port FreePort returns, so Connect must return false.
            Assert.False(new HttpConnection().Connect("127.0.0.1", Peer.FreePort()));
        }
    }
}

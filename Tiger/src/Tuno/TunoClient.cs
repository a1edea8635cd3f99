/*
 * Sends Tero requests to a target service through the hub. It connects lazily: the first send, or
 * the first send after Close or SetConnectionInfo, opens a hub connection and does the text
 * handshake. Every later request reuses that socket until a response head fails to read, which
 * closes it so the next call reconnects. RequestHeaders is shared state copied into each request.
 */
using System;
using System.Collections.Specialized;
using System.Net.Sockets;
using System.Text;
using Tero;

namespace Tuno
{
    /// <summary>
    /// Tuno 客户端：连接当前 Tuno 路由站（TunoSocket），请路由站接通以
    /// WorkerSocket 报到的目标服务（corpid-branchid-servid），之后在这条管道上按 Tero 协议收发。
    /// 握手：发送一行 "TUNO corpid branchid servid\n"，路由站回 "OK\n"，或 "ERR 原因\n" 后断开。
    /// </summary>
    public class TunoClient : IDisposable
    {
        /// <summary>
        /// Null means not connected; send checks this to decide whether to run the handshake.
        /// </summary>
        Socket _socket;
        int _corpid, _branchid;
        string _servid = string.Empty;

        /// <summary> 随每个请求发送的头信息 </summary>
        public NameValueCollection RequestHeaders { get; } = new NameValueCollection();

        /// <summary> 等待应答的秒数，-1 表示不修改 </summary>
        public int ReadTimeout { get; set; } = -1;

        /// <summary> 设定目标服务；下一个请求时接通 </summary>
        public void SetConnectionInfo(int corpid, int branchid, string servid)
        {
            // Dropping the current pipe makes the next request handshake with the new target
            // instead of reusing a pipe to the old one.
            Close();
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
        }

        public TeroResponse GetResponse(string action, string body)
        {
            return send(action, body, true);
        }

        /// <summary> 请求文件；应答主体由调用方以 ReadFile 读取 </summary>
        public TeroResponse GetFile(string filetype, string filename, Action<TeroResponse.ProgressStage, long> progress)
        {
            // These two headers stay in RequestHeaders and are also sent with later requests until
            // overwritten.
            RequestHeaders["FileName"] = filename;
            RequestHeaders["FileType"] = filetype;
            // The body is left unread so the caller can stream the file from the socket.
            return send("getfile", null, false);
        }

        public void Close()
        {
            if (_socket == null)
                return;
            try
            {
                // Shutdown can throw when the peer is already gone; that is ignored so the socket
                // is still closed and the field cleared.
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            _socket.Close();
            _socket = null;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary> 连接路由站并接通目标服务 </summary>
        void connect()
        {
            // A null host and port 0 make TunoSocket use the current hub address.
            var hub = new TunoSocket(null, 0);
            hub.Connect();
            var sck = hub.BaseSocket;
            sck.Send(Encoding.UTF8.GetBytes($"TUNO {_corpid} {_branchid} {_servid}\n"));
            var line = new System.IO.MemoryStream();
            var b = new byte[1];
            // Reads one byte at a time up to '\n', so no bytes after the reply line are consumed;
            // a closed connection (Receive returns 0) also ends the loop.
            while (sck.Receive(b) == 1 && b[0] != (byte)'\n')
                line.WriteByte(b[0]);
            var reply = Encoding.UTF8.GetString(line.ToArray());
            // On failure _socket stays null, so the next send tries the handshake again. For "ERR
            // busy" the message shows "busy"; a reply of four characters or fewer, such as an
            // empty one from a closed connection, reports no reply.
            if (reply != "OK")
            {
                sck.Close();
                throw new Exception("Tuno 路由失败: " + (reply.Length > 4 ? reply.Substring(4) : "无应答"));
            }
            _socket = sck;
        }

        TeroResponse send(string action, string body, bool needreadbody)
        {
            if (_socket == null)
                connect();

            var req = new TeroRequest
            {
                BaseSocket = _socket,
                Action = action,
            };
            foreach (string h in RequestHeaders)
            {
                req.Headers[h] = RequestHeaders[h];
            }
            // A null body becomes zero length, so only the head is sent.
            var buf = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            req.BodyLength = buf.Length;
            req.sendhead(true);
            if (buf.Length != 0)
            {
                _socket.Send(buf);
            }

            var rsp = new TeroResponse
            {
                BaseSocket = _socket
            };
            // -1 leaves the response's own timeout unchanged.
            if (ReadTimeout != -1)
            {
                rsp.ReadTimeout = ReadTimeout;
            }
            // A head that cannot be read leaves the pipe in an unknown state, so it is closed and
            // the caller gets null.
            if (!rsp.readhead(true))
            {
                Close();
                return null;
            }
            if (needreadbody)
            {
                rsp.readbody();
            }
            return rsp;
        }
    }
}

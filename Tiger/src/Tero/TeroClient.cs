/*
 * Client side of a request/response exchange over one TCP socket. Connect resolves a host,
 * preferring IPv4, and opens the socket. The GetResponse overloads build a TeroRequest on that
 * socket, send its head and UTF-8 body, then read a TeroResponse head and, unless told not to, its
 * body. GetFile sends only headers and leaves the body on the socket for the caller to read, for
 * example with ReadFile. Connect must run before any request, and all requests share the one
 * socket, so they run one after another.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Gob;

namespace Tero
{
    /// <summary>
    /// Tero 访问客户端
    /// </summary>
    public class TeroClient : IClient, IDisposable
    {
        Socket _socket;

        /// <summary>
        /// 取得或设置读取的超时等待秒数
        /// -1 表示不修改
        /// </summary>
        public int ReadTimeout { get; set; } = -1;

        /// <summary>
        /// 连接到服务器
        /// </summary>
        /// <param name="host">主机名</param>
        /// <param name="port">端口</param>
        public void Connect(string host, int port)
        {
            // Reconnecting closes the previous socket first.
            if (_socket != null)
            {
                Close();
                _socket = null;
            }

            // checkip yields null when the lookup returns an empty list, which leads to the
            // explicit error below.
            var ip = checkip(host);
            if (ip == null)
                throw new Exception("can not resolve host: " + host);
            Connect(ip, port);
        }

        /// <summary>
        /// 连接到服务器
        /// </summary>
        /// <param name="address">主机地址</param>
        /// <param name="port">端口</param>
        public void Connect(IPAddress address, int port)
        {
            var sck = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            sck.Connect(address, port);
            _socket = sck;
        }

        /// <summary> 检查域名或IP地址 </summary>
        public IPAddress checkip(string host)
        {
            // Takes the first IPv4 address. With none, it falls back to the first address of any
            // family (for example IPv6), or null when the list is empty.
            var ips = Dns.GetHostAddresses(host);
            var ip = ips.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            return ip ?? ips.FirstOrDefault();
        }

        /// <summary> 自动释放资源 </summary>
        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Returns early only when never connected. _socket is not cleared here, so a second
            // call runs Shutdown and Close again, with their errors swallowed.
            if (_socket == null)
                return;

            // Shutdown and Close each sit in their own try, so a failing Shutdown, for example on
            // an already disconnected socket, still lets Close run.
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                _socket.Close();
            }
            catch
            {
            }
        }

        public string GetString(string action, string body)
        {
            var rp = GetResponse(action, body);
            return rp.Body;
        }

        public TeroResponse GetFile(string filetype, string filename)
        {
            var headers = new NameValueCollection
            {
                ["FileName"] = filename,
                ["FileType"] = filetype
            };
            // needreadbody is false here, so the file body stays unread on the socket and the
            // caller streams it from the returned response.
            return GetResponse("getfile", headers, null, false);
        }

        public TeroResponse GetResponse(string action, string body)
        {
            return GetResponse(action: action, body: body, headers: null);
        }

        public TeroResponse GetResponse(string action, NameValueCollection headers,
            string body)
        {
            return GetResponse(action, headers, body, true);
        }

        public TeroResponse GetResponse(string action, NameValueCollection headers,
    string body, bool needreadbody)
        {
            var req = new TeroRequest
            {
                BaseSocket = _socket,
                Action = action,
            };

            // Copies the caller's headers into the request. Setting through the indexer replaces
            // any earlier value for the same key.
            if (headers != null)
            {
                foreach (string h in headers)
                {
                    req.Headers[h] = headers[h];
                }
            }

            // A null body is sent as length zero, so only the head goes out.
            var buf = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            req.BodyLength = buf.Length;
            // The head goes first in segmented form. The body follows as a separate Send, and only
            // when it is non-empty.
            req.sendhead(true);
            if (buf.Length != 0)
            {
                req.BaseSocket.Send(buf);
            }

            var rsp = new TeroResponse
            {
                BaseSocket = req.BaseSocket
            };
            // -1 keeps the response's own ReadTimeout, which defaults to 30 seconds.
            if (ReadTimeout != -1)
            {
                rsp.ReadTimeout = ReadTimeout;
            }

            // readhead(true) applies that timeout only while waiting for the response head.
            rsp.readhead(true);
            if (needreadbody)
            {
                rsp.readbody();
            }

            return rsp;
        }
    }
}

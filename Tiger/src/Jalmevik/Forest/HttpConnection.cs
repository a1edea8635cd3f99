using System;

namespace Jalmevik.Forest
{
    /// <summary>
    /// HTTP 连接器：BaseConnection 的 HTTP 传输（fclient），加上按主机与端口试连。
    /// </summary>
    public class HttpConnection : BaseConnection
    {
        /// <summary>
        /// 连接服务器，成功返回 true；失败时 ex 记下原因
        /// </summary>
        public bool Connect(string host, int port)
        {
            try {
                Open(host, port);
            } catch (Exception e) {
                ex = e;
                return false;
            }
            return true;
        }
    }
}

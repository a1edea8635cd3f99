using System.Collections.Specialized;

namespace Gob
{
    /// <summary>
    /// 服务端的 websocket 连接
    /// </summary>
    public interface IWebSocketServerConnection : IWebSocketConnection
    {
        NameValueCollection Items { get; }
    }
}

/*
 * Contract for serving requests that arrive on one accepted socket.
 */
using System.Net.Sockets;
using Gob;

namespace Tuno
{
    /// <summary>
    /// 处理一个连接上到来的请求
    /// </summary>
    public interface IWorkerHandler
    {
        void Handle(Socket socket, RequestFrom from);
    }
}

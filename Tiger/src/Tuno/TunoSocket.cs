using System.Net.Sockets;
using Gob;

namespace Tuno
{
    /// <summary>
    /// 到 Tuno 路由站的连接。
    /// 路由站的地址默认为 127.0.0.1:7390，可在启动时改设。
    /// </summary>
    public class TunoSocket
    {
        /// <summary> 当前使用的路由站主机 </summary>
        public static string current_tuno_host = "127.0.0.1";

        /// <summary> 当前使用的路由站端口 </summary>
        public static int current_tuno_port = 7390;

        readonly string _hubhost;
        readonly int _hubport;

        /// <summary> 与路由站的连接 </summary>
        public Socket BaseSocket { get; private set; }

        /// <param name="hubhost">路由站主机，null 表示当前路由站</param>
        /// <param name="hubport">路由站端口，0 表示当前路由站</param>
        public TunoSocket(string hubhost, int hubport)
        {
            _hubhost = hubhost ?? current_tuno_host;
            _hubport = hubport > 0 ? hubport : current_tuno_port;
        }

        /// <summary> 连接路由站，失败时抛出 SocketException </summary>
        public void Connect()
        {
            BaseSocket = SocketEx.Connect(_hubhost, _hubport);
            current_tuno_host = _hubhost;
            current_tuno_port = _hubport;
        }

        public void Close()
        {
            BaseSocket?.TryClose();
        }
    }
}

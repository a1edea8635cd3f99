/*
 * Sets up a server-side connection that wraps an accepted socket. Attach sets the remote endpoint
 * as the ID, the handshake step always succeeds without touching the socket, and Items gives each
 * connection its own name-value store.
 */
using System.Net.Sockets;

namespace Gob
{
    /// <summary>
    ///  websocket 连接
    /// </summary>
    public class WebSocketServerConnection : WebSocketConnection, IWebSocketServerConnection
    {
        public System.Collections.Specialized.NameValueCollection Items { get; }
            = new System.Collections.Specialized.NameValueCollection();

        public WebSocketServerConnection() : base()
        {
            IsClientSide = false;
        }

        public static WebSocketServerConnection Attach(Socket socket)
        {
            var handler = new WebSocketServerConnection();
            handler.Socket = socket;
            handler.attach();
            return handler;
        }

        protected override bool OnShake()
        {
            // No handshake is read or sent here, so Handle goes straight to OnOpen and frame
            // reading.
            return true;
        }

        void attach()
        {
            this.ID = Socket.RemoteEndPoint.ToString();
            LogInformation("++++", "WS-Server", "ACCEPTED");
        }
    }
}

/*
 * Sets up a client-side connection. Connect opens a socket to the URI's host and port, while
 * Attach wraps an existing socket. Either way the local endpoint becomes the ID, and Handle later
 * runs the client handshake against the stored URI.
 */
using System;
using System.Net.Sockets;

namespace Gob
{
    /// <summary>
    ///  websocket 连接
    /// </summary>
    public class WebSocketClientConnection : WebSocketConnection
    {
        Uri _uri;

        public WebSocketClientConnection() : base()
        {
            IsClientSide = true;
        }

        public void Connect(string uri)
        {
            Connect(new Uri(uri));
        }

        public void Connect(Uri uri)
        {
            _uri = uri;
            Socket = SocketEx.Connect(_uri.Host, _uri.Port);
            attach();
        }

        public static WebSocketClientConnection Attach(Socket socket)
        {
            var handler = new WebSocketClientConnection();
            handler.Socket = socket;
            handler.attach();
            return handler;
        }

        /// <summary>
        /// _uri is set only by Connect, so after Attach this passes null.
        /// </summary>
        protected override bool OnShake()
        {
            return WebSocket.ClientShake(Socket, _uri);
        }

        void attach()
        {
            this.ID = Socket.LocalEndPoint.ToString();
            LogInformation("++++", "WS-Client", "CONNECTED");
        }
    }
}

/*
 * Accepts TCP connections asynchronously and feeds each connection's received bytes to a
 * per-connection token. Start binds and listens, then runs an accept loop through StartAccept and
 * ProcessAccept on one reusable accept args. Each accepted socket gets a pooled receive args with
 * an 8192-byte buffer, whose Completed handler calls Receive. Receive hands data to the token and
 * re-arms ReceiveAsync until an error or a zero-byte read occurs. Close then shuts the socket,
 * resets the token and pushes the args back into the pool.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Talderex.Net
{
    /// <summary>
    /// 异步 TCP 服务器。每个连接从池中取一个 SocketAsyncEventArgs 及其令牌，接收到的数据交给令牌处理，
    /// 连接关闭后放回池中。
    /// </summary>
    public class SnowTcpServer<TToken>
        where TToken : SnowTcpServerToken, new()
    {
        /// <summary>
        /// Size of each receive buffer. It is allocated once per pooled args, the first time
        /// ProcessAccept hands that args out.
        /// </summary>
        const int buffer_size = 8192;
        Socket _listener;
        SocketAsyncEventArgs _acceptArgs;
        SnowTcpServerArgsPool<TToken> _pool = new SnowTcpServerArgsPool<TToken>(16);

        public IPEndPoint LocalEndPoint
        {
            // Null before Start and after Stop.
            get { return _listener == null ? null : (IPEndPoint)_listener.LocalEndPoint; }
        }

        public void Start(string host, int port)
        {
            // IPAddress.Parse only accepts a literal address, so a host name here throws
            // FormatException before anything is bound.
            Start(new IPEndPoint(IPAddress.Parse(host), port));
        }

        public void Start(IPEndPoint endpoint)
        {
            // Calling Start a second time first closes the previous listener and clears the pool.
            Stop();
            _listener = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _listener.Bind(endpoint);
            _listener.Listen(100);
            _acceptArgs = new SocketAsyncEventArgs();
            // Handles accepts that complete asynchronously. Accepting continues only while
            // ProcessAccept returns true.
            _acceptArgs.Completed += (sender, e) => { if (ProcessAccept(e)) StartAccept(e); };
            StartAccept(_acceptArgs);
        }

        public void Stop()
        {
            if (_listener == null) return;
            // With _listener set to null, a pending accept that now completes makes ProcessAccept
            // return false, which ends the loop.
            _listener.Close();
            _listener = null;
            _pool.Clear();
        }

        void StartAccept(SocketAsyncEventArgs e)
        {
            while (true)
            {
                // The args is reused, so the socket from the previous accept must be cleared
                // before AcceptAsync is called again.
                e.AcceptSocket = null;
                // The field is read once into a local, so a concurrent Stop cannot null it between
                // the check and the AcceptAsync call.
                var listener = _listener;
                if (listener == null) return;
                try
                {
                    // True means the operation is pending and the Completed handler takes over.
                    // False means it finished synchronously, so it is processed here and the loop
                    // accepts again.
                    if (listener.AcceptAsync(e)) return;
                }
                catch (ObjectDisposedException)
                {
                    // The listener was closed by Stop between the null check and the call.
                    return;
                }
                if (!ProcessAccept(e)) return;
            }
        }

        bool ProcessAccept(SocketAsyncEventArgs e)
        {
            // A failed accept keeps the loop going unless it was aborted or the server was
            // stopped. For example, ConnectionReset from one client returns true.
            if (e.SocketError != SocketError.Success) return e.SocketError != SocketError.OperationAborted && _listener != null;

            var ea = _pool.Pop();
            // A null buffer marks an args that has not been initialised yet. The buffer and
            // handler are attached only once, so reuse from the pool does not stack Completed
            // handlers.
            if (ea.Buffer == null)
            {
                ea.SetBuffer(new byte[buffer_size], 0, buffer_size);
                ea.Completed += (sender, args) => Receive(args);
            }
            ((TToken)ea.UserToken).Socket = e.AcceptSocket;
            StartReceive(ea);
            return true;
        }

        void StartReceive(SocketAsyncEventArgs ea)
        {
            var token = (TToken)ea.UserToken;
            try
            {
                // A synchronous completion is processed directly, because Completed does not fire
                // in that case.
                if (!token.Socket.ReceiveAsync(ea)) Receive(ea);
            }
            catch (Exception)
            {
                Close(ea);
            }
        }

        void Receive(SocketAsyncEventArgs ea)
        {
            var token = (TToken)ea.UserToken;
            while (true)
            {
                // A zero-byte read means the peer closed the connection.
                if (ea.SocketError != SocketError.Success || ea.BytesTransferred == 0)
                {
                    Close(ea);
                    return;
                }
                try
                {
                    // The token may throw on bad protocol data. The catch below then closes the
                    // connection.
                    token.Receive(ea.Buffer, ea.Offset, ea.BytesTransferred);
                    // On a synchronous completion the loop handles the new data here instead of
                    // recursing into Receive.
                    if (token.Socket.ReceiveAsync(ea)) return;
                }
                catch (Exception)
                {
                    // 协议错误或连接错误时关闭连接。
                    Close(ea);
                    return;
                }
            }
        }

        void Close(SocketAsyncEventArgs ea)
        {
            var token = (TToken)ea.UserToken;
            try
            {
                // Shutdown can throw when the peer is already gone. The error is ignored so that
                // Close still runs.
                token.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            token.Socket.Close();
            // The socket is cleared and the token reset before Push, so the next connection popped
            // from the pool starts with empty streams.
            token.Socket = null;
            token.Reset();
            _pool.Push(ea);
        }
    }
}

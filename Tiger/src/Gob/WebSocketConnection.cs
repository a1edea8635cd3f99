/*
 * Runs one WebSocket session over a socket. Handle performs the subclass's handshake and fires
 * OnOpen. It then reads frames in a loop, dispatching them to the text, binary and error callbacks
 * until a close, an unknown opcode, a failed read or detaching ends the loop, and finally it
 * closes. Close and Dispose share one path that runs only once: it raises OnClose only after a
 * successful handshake, closes the socket unless detached, and raises Closed. Send and SendAsync
 * frame a payload for either side, and the log helpers tag entries with ID.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Net.Sockets;
using System.Threading.Tasks;
using Gob.Logging;

namespace Gob
{
    /// <summary>
    ///  websocket 连接
    /// </summary>
    public abstract class WebSocketConnection : IWebSocketConnection
    {
        public Action<IWebSocketConnection> OnOpen;

        public Action<IWebSocketConnection> OnClose;

        public Action<IWebSocketConnection, string> OnText;

        public Action<IWebSocketConnection, byte[]> OnBinary;

        public Action<IWebSocketConnection, Exception> OnError;

        public event Action<IWebSocketConnection> Closed;

        public Socket Socket { get; set; }

        public string ID { get; set; }

        public string Token { get; set; }

        public bool IsClientSide { get; protected set; }

        /// <summary>
        /// When set, the frame loop stops before its next header read and Dispose leaves the socket
        /// open, so another owner can keep using it.
        /// </summary>
        public bool IsDetached { get; set; }

        /// <summary>
        /// True from a successful handshake until Dispose, so OnClose fires only for sessions that
        /// were opened.
        /// </summary>
        bool _open;

        bool _disposed;

        WebSocketStatus _status;

        protected abstract bool OnShake();

        /// <summary>
        /// This method is async void, so callers cannot await it. Exceptions from the handshake and
        /// the frame loop are caught and logged here, and Close runs on every path.
        /// </summary>
        public async void Handle()
        {
            // websocket shake ...
            bool shaken = false;
            try
            {
                // An exception thrown during the handshake is logged and treated as a failed
                // handshake.
                shaken = OnShake();
            }
            catch (Exception ex)
            {
                handleexplicitexception(ex);
            }

            if (shaken)
            {
                this.LogVerbose("websocket shake succeed");

                _open = true;

                // handle frame ...
                try
                {
                    if (OnOpen != null)
                        OnOpen(this);

                    await handleframe();
                }
                catch (Exception ex)
                {
                    var e = ex.GetBaseException();
                    this.LogWarning("WS-HANDLEFRAME", e.GetType(), e.Message);
                    this.LogDebug(e.StackTrace);
                }
            }
            else
            {
                this.LogWarning("websocket shake failed");
            }

            // Also reached after a failed handshake, so Closed still fires; OnClose does not,
            // because _open stayed false.
            Close();
        }

        public int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
        {
            var frame = WebSocket.BuildFrame(opcode, IsClientSide, buffer, offset, count);
            // The returned count is bytes of the built frame, header included, not just the count
            // payload bytes.
            return Socket.Send(frame);
        }

        public async Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
        {
            var frame = WebSocket.BuildFrame(opcode, IsClientSide, buffer, offset, count);
            return await Socket.SendAsync(new ArraySegment<byte>(frame), SocketFlags.None);
        }

        public void Close()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // This flag makes repeated Close or Dispose calls, including the one at the end of
            // Handle, do nothing after the first.
            if (!_disposed)
            {
                _disposed = true;

                if (_open)
                {
                    _open = false;
                    OnClose?.Invoke(this);
                }

                if (disposing)
                { }

                if (!IsDetached)
                {
                    // 切离的时候不能关闭，不然就啥都玩不转了
                    Socket.TryClose();
                }

                Closed?.Invoke(this);

                this.LogVerbose("websocket", "closed,", string.Format("detached:{0}", IsDetached));
            }
        }

        async Task handleframe()
        {
            this.LogVerbose("websocket frame-handler begins");

            _status = WebSocketStatus.Open;

            bool ended = false;

            // Checking IsDetached here lets the loop be stopped between frames.
            while (!ended && !IsDetached)
            {
                bool finish;
                WebSocketOpCode opcode;
                byte[] mask;
                int length;

                if (!WebSocket.ReadHeader(Socket, out finish, out opcode, out mask, out length)) break;

                // A frame without the final bit is a fragment; it ends the loop, because fragments
                // are not reassembled.
                if (!finish) break;

                byte[] buffer;
                if (!WebSocket.ReadPayload(Socket, length, mask, out buffer)) break;

                switch (opcode)
                {
                    // A continuation frame also ends the loop, since a fragmented message is never
                    // started here.
                    case WebSocketOpCode.Continue:
                        ended = true;
                        break;

                    case WebSocketOpCode.Text:
                        {
                            // An empty payload yields an empty string, and OnText is skipped for
                            // empty text.
                            string text = (buffer != null && length > 0) ? Encoding.UTF8.GetString(buffer) : string.Empty;
                            if (OnText != null && text.Length > 0)
                            {
                                try
                                {
                                    OnText(this, text);
                                }
                                catch (Exception ex)
                                {
                                    // Callback failures go to OnError and do not end the loop.
                                    handleexception(ex);
                                }
                            }
                        }
                        break;

                    case WebSocketOpCode.Binary:
                        {
                            if (OnBinary != null && buffer != null)
                            {
                                try
                                {
                                    OnBinary(this, buffer);
                                }
                                catch (Exception ex)
                                {
                                    handleexception(ex);
                                }
                            }
                        }
                        break;

                    case WebSocketOpCode.Close:
                        {
                            // Only the first Close received while open is answered. A failed reply
                            // is logged and does not stop the shutdown.
                            if (_status == WebSocketStatus.Open)
                            {
                                try
                                {
                                    await SendAsync(WebSocketOpCode.Close, null, 0, 0);
                                }
                                catch (Exception ex)
                                {
                                    handleexplicitexception(ex);
                                }

                                _status = WebSocketStatus.Closing;
                            }

                            ended = true;
                        }
                        break;

                    case WebSocketOpCode.Ping:
                        {
                            try
                            {
                                // Echoes the ping's payload back in the pong, as RFC 6455
                                // requires.
                                await SendAsync(WebSocketOpCode.Pong, buffer, 0, buffer == null ? 0 : buffer.Length);
                            }
                            catch (Exception ex)
                            {
                                handleexplicitexception(ex);
                            }

                        }
                        break;

                    case WebSocketOpCode.Pong:
                        break;

                    default:
                        // Any other opcode has its payload logged as hex and ends the session.
                        this.LogWarning(BitConverter.ToString(buffer, 0, length));
                        ended = true;
                        break;
                }
            }

            _status = WebSocketStatus.Closed;

            this.LogVerbose("websocket frame-handler ended,", string.Format("detached:{0}", IsDetached));
        }

        /// <summary>
        /// Routes exceptions from message callbacks to OnError when it is set. An exception thrown
        /// by OnError itself is only logged, so it cannot escape into the frame loop.
        /// </summary>
        void handleexception(Exception ex)
        {
            if (OnError == null)
            {
                handleexplicitexception(ex);
            }
            else
            {
                try
                {
                    OnError(this, ex);
                }
                catch (Exception e)
                {
                    handleexplicitexception(e);
                }
            }
        }

        void handleexplicitexception(Exception ex)
        {
            // GetBaseException unwraps nested exceptions, for example an AggregateException from a
            // task, so the innermost type and message are logged.
            var e = ex.GetBaseException();

            this.LogWarning(e.GetType().ToString(), e.Message);
            this.LogDebug(e.StackTrace);
        }

        #region Log

        public void LogVerbose(params object[] args) => log(LogLevel.Verbose, args);
        public void LogDebug(params object[] args) => log(LogLevel.Debug, args);
        public void LogInformation(params object[] args) => log(LogLevel.Information, args);
        public void LogWarning(params object[] args) => log(LogLevel.Warning, args);
        public void LogError(params object[] args) => log(LogLevel.Error, args);

        /// <summary>
        /// Every entry is tagged with ID, the endpoint string set when the connection was attached.
        /// </summary>
        void log(LogLevel level, object[] args)
            => Logger.Default.Log(level, ID, null, args);

        #endregion
    }
}

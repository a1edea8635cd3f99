/*
 * Wraps a reusable SocketAsyncEventArgs so that socket receives and sends can be awaited.
 * SocketExtensions resets the awaitable, starts the operation and marks it completed if the socket
 * finished synchronously. Otherwise the Completed handler and OnCompleted race through a shared
 * continuation slot. GetResult then turns the outcome into a byte count or a SocketException.
 */
using System;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Threading;

namespace Gob.Net
{
    public sealed class SocketAwaitable : INotifyCompletion
    {
        internal SocketAsyncEventArgs _e;

        /// <summary>
        /// Put in the slot when the operation finishes before any continuation is registered, so a
        /// later OnCompleted knows to run its continuation at once.
        /// </summary>
        static readonly System.Action SENTINEL = () => { };

        System.Action _continuation;

        public bool IsCompleted { get; internal set; }

        public SocketAwaitable(SocketAsyncEventArgs e)
        {
            _e = e;
            // Subscribed only once per instance, in the constructor; reset clears the state so the
            // same handler serves every reuse of the awaitable.
            _e.Completed += (a, b) => {
                // If no continuation is stored yet, the sentinel is swapped in and CompareExchange
                // returns null, so nothing runs here; if one was stored in between,
                // CompareExchange returns it and it runs.
                System.Action continuation = _continuation ?? Interlocked.CompareExchange(ref _continuation, SENTINEL, null);
                if (continuation != null)
                {
                    continuation();
                }
            };
        }

        public void OnCompleted(System.Action continuation)
        {
            // Finding the sentinel in either check means completion already happened, so the
            // continuation is handed to TaskEx.Run instead of waiting for the event.
            if (_continuation == SENTINEL
                || Interlocked.CompareExchange(ref _continuation, continuation, null) == SENTINEL)
            {
                TaskEx.Run(continuation);
            }
        }

        public SocketAwaitable GetAwaiter() { return this; }

        public int GetResult()
        {
            if (_e.SocketError != SocketError.Success)
                throw new SocketException((int)_e.SocketError);

            return _e.BytesTransferred;
        }

        internal void reset()
        {
            this.IsCompleted = false;
            _continuation = null;
        }
    }

    public static class SocketExtensions
    {
        public static SocketAwaitable ReceiveAsync(this Socket socket, SocketAwaitable awaitable)
        {
            awaitable.reset();
            // Socket.ReceiveAsync returns false when it finished synchronously and then raises no
            // Completed event, so IsCompleted lets await read the result straight away.
            if (!socket.ReceiveAsync(awaitable._e))
            {
                awaitable.IsCompleted = true;
            }
            return awaitable;
        }

        public static SocketAwaitable SendAsync(this Socket socket, SocketAwaitable awaitable)
        {
            awaitable.reset();
            if (!socket.SendAsync(awaitable._e))
            {
                awaitable.IsCompleted = true;
            }
            return awaitable;
        }
    }
}

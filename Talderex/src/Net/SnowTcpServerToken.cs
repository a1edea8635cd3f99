/*
 * Buffers one connection's incoming bytes and splits them into packets for a subclass. Receive
 * appends data to RecvStream and, while BeforeLoad reports a whole packet at Position, calls
 * OnLoad. It then lets OnBeforeSend add reply bytes, passing any exception from OnLoad, and sends
 * SendStream with a blocking send. Unread bytes are moved to the start of RecvStream for the next
 * call. The server calls Reset on close, which empties both streams and calls OnClose.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Talderex.Net
{
    /// <summary>
    /// 表示 SnowTcpServer 上一个连接的状态。接收到的字节追加到 RecvStream，
    /// 每取出一个完整的包（BeforeLoad 返回 true）就调用 OnLoad 处理，再经 OnBeforeSend 把应答写入 SendStream 并发送。
    /// </summary>
    public abstract class SnowTcpServerToken
    {
        internal SocketAsyncEventArgs _ea;

        public Socket Socket { get; internal set; }

        /// <summary>
        /// 已接收未处理的字节，Position 之前的为已处理。
        /// </summary>
        protected MemoryStream RecvStream { get; private set; }

        /// <summary>
        /// 待发送的字节。
        /// </summary>
        protected MemoryStream SendStream { get; private set; }

        protected SnowTcpServerToken()
        {
            RecvStream = new MemoryStream();
            SendStream = new MemoryStream();
        }

        /// <summary>
        /// 从 RecvStream 的 Position 处取出一个完整的包，取出返回 true；数据不足时返回 false 并保留 Position。
        /// 默认把余下的字节交给 OnLoad 读取。
        /// </summary>
        public virtual bool BeforeLoad()
        {
            // Returns true without moving Position, so OnLoad reads straight from the unread
            // bytes.
            return true;
        }

        /// <summary>
        /// 处理取出的包。
        /// </summary>
        protected abstract void OnLoad();

        /// <summary>
        /// 发送前调用，ex 为 OnLoad 抛出的异常。
        /// </summary>
        protected virtual void OnBeforeSend(Exception ex)
        {
        }

        /// <summary>
        /// 连接关闭时调用，令牌将被放回池中重用。
        /// </summary>
        protected internal virtual void OnClose()
        {
        }

        protected void Send()
        {
            if (SendStream.Length == 0) return;
            // GetBuffer can be longer than the data, so the count is bounded by Length. The send
            // blocks the receive thread until the bytes are written.
            Socket.Send(SendStream.GetBuffer(), 0, (int)SendStream.Length, SocketFlags.None);
            // SendStream is emptied after each send so the next reply starts fresh.
            SendStream.SetLength(0);
        }

        internal void Receive(byte[] buffer, int offset, int count)
        {
            // New data is appended at the end. Position is then rewound to 0, because leftovers
            // from the previous call were moved to the start of the stream.
            RecvStream.Position = RecvStream.Length;
            RecvStream.Write(buffer, offset, count);
            RecvStream.Position = 0;

            long start;
            // The loop stops once every byte is consumed, or when BeforeLoad reports an incomplete
            // packet.
            while ((start = RecvStream.Position) < RecvStream.Length && BeforeLoad())
            {
                Exception ex = null;
                try
                {
                    OnLoad();
                }
                catch (Exception e)
                {
                    // The exception is captured instead of rethrown, so OnBeforeSend can still
                    // write a reply and the connection stays open.
                    ex = e;
                }
                OnBeforeSend(ex);
                Send();
                // 没有读取任何字节时等待更多数据。
                if (RecvStream.Position == start) break;
            }
            // Sends anything BeforeLoad wrote during the call that ended the loop.
            Send();

            // 丢弃已处理的字节。
            var rest = RecvStream.Length - RecvStream.Position;
            var bytes = RecvStream.Read((int)rest);
            // For example, with 100 bytes buffered and Position at 60, the 40 unread bytes become
            // the whole stream.
            RecvStream.SetLength(0);
            RecvStream.Write(bytes, 0, bytes.Length);
        }

        internal void Reset()
        {
            // Called by the server before the args returns to the pool, so leftover bytes never
            // reach the next connection.
            RecvStream.SetLength(0);
            SendStream.SetLength(0);
            OnClose();
        }
    }
}

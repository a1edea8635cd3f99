/*
 * Helpers for blocking TCP sockets. Connect resolves a host and tries its addresses until one
 * accepts. Read and Send loop until the full byte count has moved, because a single Receive or
 * Send can transfer fewer bytes than asked. TryClose shuts down and closes while ignoring any
 * error, so it can run on a socket that is already broken.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Gob
{
    /// <summary>
    /// Socket 的连接与收发扩展
    /// </summary>
    public static class SocketEx
    {
        /// <summary> 依次尝试主机的各个地址，返回连上的 Socket </summary>
        public static Socket Connect(string host, int port)
        {
            SocketException last = null;
            // Addresses are tried in the order DNS returns them. Each failed attempt closes its
            // socket before the next one starts, so only the returned socket stays open.
            foreach (var ip in Dns.GetHostAddresses(host))
            {
                var sck = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    sck.Connect(ip, port);
                    return sck;
                }
                catch (SocketException ex)
                {
                    last = ex;
                    sck.Close();
                }
            }
            // The error from the last address is rethrown. If DNS returned no addresses at all,
            // nothing was tried and HostNotFound is raised instead.
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary> 读满整个数组，对方关闭时返回 false </summary>
        public static bool Read(this Socket socket, byte[] buffer)
            => Read(socket, buffer, 0, buffer.Length);

        /// <summary> 读满 count 个字节，对方关闭时返回 false </summary>
        public static bool Read(this Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = socket.Receive(buffer, offset, count, SocketFlags.None);
                // Receive returns 0 only when the peer has closed. The bytes read before that
                // remain in the buffer, but the caller learns only false, not how many arrived.
                if (n == 0) return false;
                offset += n;
                count -= n;
            }
            return true;
        }

        public static int Send(this Socket socket, byte[] buffer, int count)
            => Send(socket, buffer, 0, count);

        /// <summary> 发送全部 count 个字节 </summary>
        public static int Send(this Socket socket, byte[] buffer, int offset, int count)
        {
            int sent = 0;
            // The loop keeps sending the remainder until the total reaches count, so on return
            // sent always equals count.
            while (sent < count)
            {
                sent += socket.Send(buffer, offset + sent, count - sent, SocketFlags.None);
            }
            return sent;
        }

        public static int Send(this Socket socket, ArraySegment<byte> segment)
            => Send(socket, segment.Array, segment.Offset, segment.Count);

        /// <summary> 关闭连接，忽略错误 </summary>
        public static void TryClose(this Socket socket)
        {
            // Shutdown and Close sit in separate try blocks, so a failing Shutdown on a socket
            // that is already disconnected still lets Close run.
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }

            try
            {
                socket.Close();
            }
            catch
            {
            }
        }
    }
}

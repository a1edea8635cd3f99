/*
 * IPv4 TCP client wrapping a Socket and a SnowSocketStream over it. Connect always closes any
 * previous socket first. Close disposes the stream, then the socket, and nulls both, so repeated
 * calls do nothing. CheckConnect probes the link and reconnects with the current Host and Port if
 * it has dropped.
 */
using System.Net.Sockets;
using System.IO;
using Talderex.IO;

namespace Talderex.Net
{
    public class SnowTcpClient
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public Socket BaseSocket { get; private set; }

        public Stream BaseStream { get; private set; }

        public SnowTcpClient()
        {
        }

        ~SnowTcpClient()
        {
            Close();
        }

        public void Connect()
        {
            Close();

            BaseSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            BaseSocket.Connect(this.Host, this.Port);
            BaseStream = new SnowSocketStream(BaseSocket);
        }

        public void Connect(string host, int port)
        {
            this.Host = host;
            this.Port = port;

            Connect();
        }

        public void Close()
        {
            if (BaseSocket != null)
            {
                if (BaseStream != null)
                {
                    BaseStream.Close();
                    BaseStream = null;
                }

                if (BaseSocket.Connected)
                {
                    BaseSocket.Shutdown(SocketShutdown.Both);
                }
                BaseSocket.Close();
                BaseSocket = null;
            }
        }

        /// <summary>
        /// A zero-byte non-blocking send refreshes Socket.Connected, which only reflects the last
        /// operation. Send errors are swallowed, and the caller's blocking mode is restored in
        /// finally. BaseSocket must already exist.
        /// </summary>
        public void CheckConnect()
        {
            bool blocking = BaseSocket.Blocking;

            try
            {
                BaseSocket.Blocking = false;
                byte[] bytes = new byte[0];
                BaseSocket.Send(bytes, 0, SocketFlags.None);
            }
            catch (SocketException)
            {
            }
            finally
            {
                BaseSocket.Blocking = blocking;
            }

            if (BaseSocket.Connected == false)
            {
                Connect();
            }
        }
    }
}

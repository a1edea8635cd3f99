/*
 * Client that is itself the request message, since it inherits StapRequest. Request sets the
 * method and empties the headers and body. GetResponse writes the frame start into SendStream and
 * builds the request there. It then connects or reconnects, sends the bytes, and parses the reply
 * into a single Response object that is reused, so each call overwrites the object returned
 * previously.
 */
using System;
using Talderex.IO;
using System.IO;

namespace Talderex.Net
{
    public class StapClient : StapRequest
    {
        private MemoryStream SendStream;
        private StapResponse Response;

        public string Host { get; set; }

        public int Port { get; set; }

        protected SnowTcpClient Client { get; private set; }

        public StapClient(string host, int port)
        {
            this.Host = host;
            this.Port = port;
        }

        ~StapClient()
        {
            Close();
        }

        public void Close()
        {
            if (SendStream != null)
            {
                SendStream.Close();
                SendStream = null;
            }

            if (Client != null)
            {
                Client.Close();
                Client = null;
            }
        }

        public void Request(StapRequestMethodEnum method)
        {
            Method = method;

            Headers.Clear();
            Body.SetLength(0);
        }

        public virtual StapResponse GetResponse()
        {
            CheckSendStream(SpePacketTypeEnum.Frame);
            Build(SendStream);
            CheckClient();

            // GetBuffer returns the whole backing array, which may be longer than the content, so
            // the write is bounded by Length.
            Client.BaseStream.Write(SendStream.GetBuffer(), 0, (int)SendStream.Length);
            CheckRecvStream();

            return Response;
        }

        /// <summary>
        /// Factory hook letting a subclass parse replies with a derived type such as StapsResponse.
        /// </summary>
        protected virtual StapResponse newResponse()
        {
            return new StapResponse();
        }

        /// <summary>
        /// Resets the reused stream and starts a frame with the sync byte 0xAA followed by the
        /// packet type.
        /// </summary>
        protected void CheckSendStream(SpePacketTypeEnum pkgtype)
        {
            if (SendStream == null)
            {
                SendStream = new MemoryStream();
            }

            SendStream.SetLength(0);
            SendStream.WriteByte((byte)0xAA);
            SendStream.WriteByte((int)pkgtype);
        }

        /// <summary>
        /// First use connects. Later calls copy Host and Port so changed values apply to any
        /// reconnect, and CheckConnect only reconnects when the link has dropped.
        /// </summary>
        protected void CheckClient()
        {
            if (Client == null)
            {
                Client = new SnowTcpClient();
                Client.Connect(Host, Port);
            }
            else
            {
                Client.Host = Host;
                Client.Port = Port;
                Client.CheckConnect();
            }
        }

        protected void CheckRecvStream()
        {
            if (Response == null)
            {
                Response = newResponse();
            }

            Response.Parse(Client.BaseStream);
        }
    }
}

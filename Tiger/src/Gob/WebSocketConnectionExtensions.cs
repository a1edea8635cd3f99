using System.Text;

namespace Gob
{
    public static class WebSocketConnectionExtensions
    {
        /// <summary>
        /// Sends an UTF8 text frame to the web socket client.
        /// </summary>
        public static int Send(this IWebSocketConnection sck, string text)
        {
            // The frame length is the UTF-8 byte count, which can be larger than text.Length when
            // the text has non-ASCII characters.
            var bytes = Encoding.UTF8.GetBytes(text);
            return sck.Send(WebSocketOpCode.Text, bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends a binary data frame to the web socket client.
        /// </summary>
        public static int Send(this IWebSocketConnection sck, byte[] buffer, int offset, int count)
        {
            return sck.Send(WebSocketOpCode.Binary, buffer, offset, count);
        }
    }
}

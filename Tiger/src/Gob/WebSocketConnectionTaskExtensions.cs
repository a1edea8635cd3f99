using System.Text;
using System.Threading.Tasks;

namespace Gob
{
    public static class WebSocketConnectionTaskExtensions
    {
        /// <summary>
        /// Sends an UTF8 text frame to the web socket client.
        /// </summary>
        public static Task<int> SendAsync(this IWebSocketConnection sck, string text)
        {
            // The frame carries every encoded byte, so the count passed on is bytes.Length, not
            // the number of characters.
            var bytes = Encoding.UTF8.GetBytes(text);
            return sck.SendAsync(WebSocketOpCode.Text, bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends a binary data frame to the web socket client.
        /// </summary>
        public static Task<int> SendAsync(this IWebSocketConnection sck, byte[] buffer, int offset, int count)
        {
            return sck.SendAsync(WebSocketOpCode.Binary, buffer, offset, count);
        }
    }
}

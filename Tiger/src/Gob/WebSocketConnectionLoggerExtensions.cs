/*
 * Forwards each log call on an IWebSocketConnection to the same-named method of
 * WebSocketConnection when the connection is one. For any other implementation, or for null, the
 * cast yields null and the call does nothing.
 */
namespace Gob
{
    public static class WebSocketConnectionLoggerExtensions
    {
        public static void LogVerbose(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogVerbose(args);
        }

        public static void LogDebug(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogDebug(args);
        }

        public static void LogInformation(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogInformation(args);
        }

        public static void LogWarning(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogWarning(args);
        }

        public static void LogError(this IWebSocketConnection sck, params object[] args)
        {
            (sck as WebSocketConnection)?.LogError(args);
        }
    }
}

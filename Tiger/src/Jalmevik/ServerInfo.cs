/*
 * Holds two fixed HTTP base addresses as read-only static properties.
 */
namespace Jalmevik
{
    public static class ServerInfo
    {
        public static string ElephantHost { get; } = "http://dc.service.example:3000";
        public static string ApiHost { get; } = "http://api2.service.example:3000";
    }
}

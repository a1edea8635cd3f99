/*
 * Logger compares levels numerically, so the declaration order decides which entries get filtered
 * out.
 */
namespace Gob.Logging
{
    /// <summary>
    /// 日志级别（由低到高）
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Debug,
        Information,
        Warning,
        Error
    }
}

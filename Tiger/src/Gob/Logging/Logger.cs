/*
 * Static logging front end. Each shortcut forwards to Default with no id and no exception. The
 * nested xlog-backed writer applies the shared Level filter, builds one line of text from the
 * arguments and maps the level onto the xlog levels. Because Level is read on every call, a change
 * takes effect at once for all callers.
 */
using System;
using System.Linq;
using g;

namespace Gob.Logging
{
    /// <summary>
    /// 日志：内容以空格连接后写入 xlog，低于 Level 的不写。
    /// </summary>
    public static class Logger
    {
        /// <summary> 最低写入级别 </summary>
        public static LogLevel Level { get; set; } = LogLevel.Information;

        public static ILogger Default { get; } = new XlogLogger();

        public static void Verbose(params object[] args) => Default.Log(LogLevel.Verbose, null, null, args);
        public static void Debug(params object[] args) => Default.Log(LogLevel.Debug, null, null, args);
        public static void Information(params object[] args) => Default.Log(LogLevel.Information, null, null, args);
        public static void Warning(params object[] args) => Default.Log(LogLevel.Warning, null, null, args);
        public static void Error(params object[] args) => Default.Log(LogLevel.Error, null, null, args);

        sealed class XlogLogger : ILogger
        {
            public void Log(LogLevel level, string id, Exception ex, params object[] args)
            {
                // The filter runs before any formatting, so entries below Level cost nothing
                // beyond the call itself. With the default Information level, Verbose and Debug
                // are dropped.
                if (level < Level) return;

                // A null argument array yields an empty line. Byte arrays appear as hyphenated
                // hex, so {0x01, 0xAB} becomes "01-AB". Null items become empty strings through
                // Convert.ToString.
                var text = string.Join(" ", (args ?? new object[0]).Select(a => a is byte[] b ? BitConverter.ToString(b) : Convert.ToString(a)));
                if (id != null) text = "[" + id + "] " + text;
                // The exception is appended through its ToString, so the type, message and stack
                // trace all end up on the same line.
                if (ex != null) text += " " + ex;

                xlog.write(tolevel(level), text);
            }

            public void LogDebug(params object[] args) => Log(LogLevel.Debug, null, null, args);

            /// <summary>
            /// xlog has no verbose level, so Verbose and Debug both go to debug. Any value outside
            /// the named cases falls through to error.
            /// </summary>
            static xloglevel tolevel(LogLevel level)
            {
                switch (level)
                {
                    case LogLevel.Verbose:
                    case LogLevel.Debug:
                        return xloglevel.debug;
                    case LogLevel.Information:
                        return xloglevel.info;
                    case LogLevel.Warning:
                        return xloglevel.warning;
                    default:
                        return xloglevel.error;
                }
            }
        }
    }
}

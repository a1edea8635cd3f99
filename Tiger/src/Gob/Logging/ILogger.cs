using System;

namespace Gob.Logging
{
    /// <summary>
    /// 日志写入器
    /// </summary>
    public interface ILogger
    {
        /// <summary> 写一条日志：级别、来源标识、异常（可为 null）和若干内容 </summary>
        void Log(LogLevel level, string id, Exception ex, params object[] args);

        /// <summary> 写一条调试日志，内容以空格连接 </summary>
        void LogDebug(params object[] args);
    }
}

/*
 * An exception that only carries a message, which is passed to Exception.
 */
using System;

namespace Jalmevik
{
    /// <summary>
    /// 提示性异常（如“程序运行中”、“服务器连接已被断开!”），调用方按警告处理而非错误。
    /// </summary>
    public class WarningException : Exception
    {
        public WarningException(string message) : base(message) { }
    }
}

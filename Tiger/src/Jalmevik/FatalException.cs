/*
 * An exception that carries only a message, handed to the base Exception constructor unchanged.
 */
using System;

namespace Jalmevik
{
    /// <summary>
    /// 致命错误：调用方遇到后停止整个处理（不再继续后续数据）。
    /// </summary>
    public class FatalException : Exception
    {
        public FatalException(string message) : base(message) { }
    }
}

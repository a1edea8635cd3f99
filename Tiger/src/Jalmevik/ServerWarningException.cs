/*
 * An exception that only carries a message, which is handed to the base Exception.
 */
using System;

namespace Jalmevik
{
    /// <summary>
    /// 服务端提示性异常：消息直接给用户看。服务端按类型全名回传，客户端（connection.cs）据此还原。
    /// </summary>
    public class ServerWarningException : Exception
    {
        public ServerWarningException(string message) : base(message) { }
    }
}

/*
 * Exception type for the TCP layer that passes the message and inner exception unchanged to
 * SnowException.
 */
using System;

namespace Talderex.Net
{
    public class SnowTcpException : SnowException
    {
        public SnowTcpException() { }
        public SnowTcpException(string message) : base(message) { }
        public SnowTcpException(string message, Exception innerException) : base(message, innerException) { }
    }
}

/*
 * Subtype of the TCP exception, thrown by StapsClient when a hello reply carries an unrecognized
 * entry type.
 */
using System;

namespace Talderex.Net
{
    public class SpeServerException : SnowTcpException
    {
        public SpeServerException() : base() { }
        public SpeServerException(string message) : base(message) { }
        public SpeServerException(string message, Exception innerException) : base(message, innerException) { }
    }
}

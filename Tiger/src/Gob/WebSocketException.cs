/*
 * An exception type that carries only a message string.
 */
using System;

namespace Gob
{
    public class WebSocketException : Exception
    {
        public WebSocketException(string message) : base(message) { }
    }
}

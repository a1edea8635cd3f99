/*
 * Exception that carries an HTTP status code as an int; for example HttpStatusCode.BadRequest is
 * stored as 400. The one-argument constructor uses an empty message.
 */
using System;
using System.Net;
namespace Jalmevik.FWS
{
    public sealed class HttpException : Exception
    {
        public int StatusCode { get; private set; }

        public HttpException(HttpStatusCode statusCode)
            : this(statusCode, string.Empty)
        {
        }

        public HttpException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            this.StatusCode = (int)statusCode;
        }

    }
}

/*
 * Library exception type offering the four standard Exception constructors, including the
 * protected serialization constructor.
 */
using System;

namespace Talderex
{
	public class SnowException : Exception
	{
		public SnowException()
		{
		}

        public SnowException( string message ) : base( message )
        {
        }

        public SnowException( string message, Exception innerException ) : base( message, innerException )
        {
        }

        protected SnowException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) : base(info, context)
        {
        }
	}
}

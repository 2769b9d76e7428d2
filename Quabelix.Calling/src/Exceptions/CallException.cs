/*
 * Defines the abstract base for the library's call exceptions, so callers can catch any derived
 * call failure with one clause. Each constructor only forwards to Exception.
 */
using System;

namespace Quabelix.Calling.Exceptions
{
    [Serializable]
    public abstract class CallException : Exception
    {
        protected CallException()
        {
        }

        protected CallException(string message)
            : base(message)
        {
        }

        protected CallException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// This serialization constructor passes the stored exception data to the base, so derived
        /// types can rebuild instances from a serialized stream.
        /// </summary>
        protected CallException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}

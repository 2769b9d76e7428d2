/*
 * Concrete CallException with the usual set of constructors, each forwarding unchanged to the
 * base. Callers can catch it on its own or through CallException.
 */
using System;

namespace Quabelix.Calling.Exceptions
{
    [Serializable]
    public class PlaceCallException : CallException
    {
        public PlaceCallException()
        {
        }

        public PlaceCallException(string message)
            : base(message)
        {
        }

        public PlaceCallException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected PlaceCallException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}

/*
 * Abstract base for the queue's exceptions, so callers can catch ActionRejectedException and
 * AlreadyCompletedException together; it only forwards the standard Exception constructors,
 * including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Quabelix.Util
{
    [Serializable]
    public abstract class SerializedActionQueueException : Exception
    {
        protected SerializedActionQueueException()
        {
        }

        protected SerializedActionQueueException(string message) : base(message)
        {
        }

        protected SerializedActionQueueException(string message, Exception inner) : base(message, inner)
        {
        }

        protected SerializedActionQueueException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

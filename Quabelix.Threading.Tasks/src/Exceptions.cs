/*
 * Defines the exceptions that the serialized action queue raises. Both derive from one abstract
 * base, so a single catch clause can handle every queue error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Quabelix.Threading.Tasks
{
    /// <summary>
    /// SerializedActionQueue throws this when the underlying dataflow block declines an action, for
    /// example one sent after Complete.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "We don't want to have to declare all properties to pass all the right values + wraps around exceptions anyway")]
    public class ActionRejectedException : SerializedActionQueueException
    {
        public ActionRejectedException()
        {
        }
        public ActionRejectedException(string message)
            : base(message)
        {
        }
        public ActionRejectedException(string message, Exception inner)
            : base(message, inner)
        {
        }
        protected ActionRejectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// SerializedActionQueue.Complete throws this on any call after the one that performed the
    /// completion, because completion happens only once.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors", Justification = "We don't want to have to declare all properties to pass all the right values + wraps around exceptions anyway")]
    public class AlreadyCompletedException : SerializedActionQueueException
    {
        public AlreadyCompletedException()
        {
        }
        public AlreadyCompletedException(string message)
            : base(message)
        {
        }
        public AlreadyCompletedException(string message, Exception inner)
            : base(message, inner)
        {
        }
        protected AlreadyCompletedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Abstract, so only derived types are ever thrown; its constructors are protected and only
    /// forward to Exception.
    /// </summary>
    [Serializable]
    public abstract class SerializedActionQueueException : Exception
    {
        protected SerializedActionQueueException()
        {
        }
        protected SerializedActionQueueException(string message)
            : base(message)
        {
        }
        protected SerializedActionQueueException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// The runtime serializer uses this deserialization constructor because of the Serializable
        /// attribute; the derived types chain to it from their own protected constructors.
        /// </summary>
        protected SerializedActionQueueException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

/*
 * Raised when the queue's target block declines a posted action, for example once Complete has
 * closed it, so the caller's task faults instead of silently never running.
 */
using System;
using System.Runtime.Serialization;

namespace Quabelix.Util
{
    [Serializable]
    public class ActionRejectedException : SerializedActionQueueException
    {
        public ActionRejectedException()
        {
        }

        public ActionRejectedException(string message) : base(message)
        {
        }

        public ActionRejectedException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor that [Serializable] deserialization needs to rebuild the
        /// exception.
        /// </summary>
        protected ActionRejectedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

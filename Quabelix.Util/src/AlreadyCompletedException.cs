/*
 * Raised by SerializedActionQueue.Complete on any call after the first, since an interlocked flag
 * lets exactly one caller close the queue.
 */
using System;
using System.Runtime.Serialization;

namespace Quabelix.Util
{
    [Serializable]
    public class AlreadyCompletedException : SerializedActionQueueException
    {
        public AlreadyCompletedException()
        {
        }

        public AlreadyCompletedException(string message) : base(message)
        {
        }

        public AlreadyCompletedException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor that [Serializable] deserialization needs to rebuild the
        /// exception.
        /// </summary>
        protected AlreadyCompletedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

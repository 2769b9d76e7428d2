/*
 * Exception for a task wait that ran past its timeout. It can optionally carry the task and a
 * message that names the timeout. Each constructor apart from the serialization one sets HResult
 * to ErrTimeout.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    [Serializable]
    public class TaskWaitTimeoutException : TaskWaitException
    {
        private const int ErrTimeout = unchecked((int)0x80131505);
        private const string DefaultMessage = "The wait for the Task did not complete within the allotted timeout.";

        public TaskWaitTimeoutException()
            : base(DefaultMessage)
        {
            HResult = ErrTimeout;
        }

        public TaskWaitTimeoutException(string message)
            : base(message)
        {
            HResult = ErrTimeout;
        }

        public TaskWaitTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
            HResult = ErrTimeout;
        }

        public TaskWaitTimeoutException(Task task)
            : base(task, DefaultMessage)
        {
            HResult = ErrTimeout;
        }

        public TaskWaitTimeoutException(Task task, string message)
            : base(task, message)
        {
            HResult = ErrTimeout;
        }

        /// <summary>
        /// The message must exist before the base constructor runs, which is why it comes from a
        /// static helper rather than from the constructor body.
        /// </summary>
        public TaskWaitTimeoutException(Task task, TimeSpan timeout)
            : base(task, GetMessageForTimeout(timeout))
        {
            HResult = ErrTimeout;
        }

        /// <summary>
        /// Relies on base Exception deserialization to restore the message and HResult, and the
        /// task is not restored.
        /// </summary>
        protected TaskWaitTimeoutException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Formats with the invariant culture so the text matches on every machine; for example, a
        /// timeout of 1.5 seconds reads 00:00:01.5000000.
        /// </summary>
        private static string GetMessageForTimeout(TimeSpan timeout)
        {
            return string.Format(CultureInfo.InvariantCulture, "The wait for the Task did not complete within the allotted timeout of {0}.", timeout);
        }
    }
}

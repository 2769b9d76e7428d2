/*
 * Exception for a task wait that ended through cancellation. It can carry both the waited task and
 * the token that canceled it. Every constructor except the serialization one sets HResult to
 * ErrOperationCanceled.
 */
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    [Serializable]
    public class TaskWaitCanceledException : TaskWaitException
    {
        private const int ErrOperationCanceled = unchecked((int)0x8013153B);
        private const string DefaultMessage = "The wait for the Task was canceled.";

        /// <summary>
        /// Excluded from serialization, so an instance rebuilt through the serialization
        /// constructor reports a default token, which can never be canceled.
        /// </summary>
        [NonSerialized]
        private readonly CancellationToken cancellationToken;

        public TaskWaitCanceledException()
            : base(DefaultMessage)
        {
            HResult = ErrOperationCanceled;
        }

        public TaskWaitCanceledException(string message)
            : base(message)
        {
            HResult = ErrOperationCanceled;
        }

        public TaskWaitCanceledException(string message, Exception innerException)
            : base(message, innerException)
        {
            HResult = ErrOperationCanceled;
        }

        /// <summary>
        /// Only this constructor records a token; the others leave CancellationToken at its
        /// default.
        /// </summary>
        public TaskWaitCanceledException(Task task, CancellationToken cancellationToken)
            : base(task, DefaultMessage)
        {
            HResult = ErrOperationCanceled;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// HResult is not set here because the base Exception deserialization restores it along
        /// with the message.
        /// </summary>
        protected TaskWaitCanceledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public CancellationToken CancellationToken
        {
            get { return cancellationToken; }
        }
    }
}

/*
 * Base exception for a failed task wait that can carry the task being waited on; the timeout and
 * cancellation subclasses attach the task through its (Task, string) constructor.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Quabelix.Threading.Tasks
{
    [Serializable]
    public class TaskWaitException : Exception
    {
        /// <summary>
        /// Not serialized, so Task returns null after deserialization, and also for every
        /// constructor other than the one that takes a task.
        /// </summary>
        [NonSerialized]
        private readonly Task task;

        public TaskWaitException()
        {
        }

        public TaskWaitException(string message)
            : base(message)
        {
        }

        public TaskWaitException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public TaskWaitException(Task task, string message)
            : base(message)
        {
            this.task = task;
        }

        protected TaskWaitException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public Task Task
        {
            get { return task; }
        }
    }
}

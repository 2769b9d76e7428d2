using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace Quabelix.CrashReport
{
    /// <summary>
    /// Represents an exception that was thrown by a non .NET assembly
    /// </summary>
    [Serializable]
    public class UnhandledUnmanagedException : Exception
    {
        /// <summary>
        /// Represents an exception that was thrown by a non .NET assembly
        /// </summary>
        public UnhandledUnmanagedException(string message, IEnumerable<string> stackTrace, IEnumerable<string> stackReferences) : base(message)
        {
            var fi = typeof(Exception).GetField("_stackTraceString", BindingFlags.NonPublic | BindingFlags.Instance);
            fi.SetValue(this, $"\n\r\t at {string.Join("\n\r\t at ", stackTrace)}");
            StackReferences = $"\n\r\t at {string.Join("\n\r\t at ", stackReferences)}";
        }

        /// <summary>
        /// Represents an exception that was thrown by a non .NET assembly
        /// </summary>
        public UnhandledUnmanagedException()
        {
        }

        /// <summary>
        /// Represents an exception that was thrown by a non .NET assembly
        /// </summary>
        public UnhandledUnmanagedException(string message) : base(message)
        {
        }

        /// <summary>
        /// /// Represents an exception that was thrown by a non .NET assembly
        /// </summary>
        public UnhandledUnmanagedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Represents an exception that was thrown by a non .NET assembly
        /// </summary>
        protected UnhandledUnmanagedException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
            StackReferences = serializationInfo.GetString("StackReferences");
        }

        /// <summary>
        /// The stacktrace of the exception. It has a frame sepparator so method names aren't offset.
        /// </summary>
        public string StackReferences { get; }

        /// <inheritdoc />
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("StackReferences", StackReferences);
        }
    }
}

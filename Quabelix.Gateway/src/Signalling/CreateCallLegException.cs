using System;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Defines the exception that is a result of unsuccessful creation of a new call leg.
    /// </summary>
    public class CreateCallLegException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateCallLegException" /> class.
        /// </summary>
        public CreateCallLegException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateCallLegException" /> class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public CreateCallLegException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateCallLegException" /> class
        /// with a specified error message and a reference to the inner exception
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or
        /// a null reference if no inner exception is specified.</param>
        public CreateCallLegException(string message, Exception inner) : base(message, inner)
        {
        }
        
    }
}

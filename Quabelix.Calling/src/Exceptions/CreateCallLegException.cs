/*
 * Exception that CallProtocolRequestRouter.CreateCallAsync catches around callee leg creation. Its
 * message is then copied into the disconnect reason given to the caller leg, unlike any other
 * exception type.
 */
using System;

namespace Quabelix.Calling.Exceptions
{
    [Serializable]
    public class CreateCallLegException : CallException
    {
        public CreateCallLegException()
        {
        }

        public CreateCallLegException(string message)
            : base(message)
        {
        }

        public CreateCallLegException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected CreateCallLegException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}

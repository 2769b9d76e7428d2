/*
 * Exception raised when the media engine fails to build a media configuration, with the usual
 * constructors; MediaPlatform uses the message-and-inner form to keep the engine's original
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace Quabelix.TeamsSDK
{
    [Serializable]
    public class CreateMediaConfigurationException : Exception
    {
        public CreateMediaConfigurationException()
        {
        }

        public CreateMediaConfigurationException(string message) : base(message)
        {
        }

        public CreateMediaConfigurationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected CreateMediaConfigurationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

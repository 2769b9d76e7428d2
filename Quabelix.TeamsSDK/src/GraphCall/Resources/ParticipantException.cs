/*
 * Exception raised when participant data cannot be read, such as a display-name lookup that hits a
 * null link. It offers the usual constructors plus a serialization constructor for the
 * Serializable attribute.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using System;
    using System.Runtime.Serialization;
    using MSGraph = Microsoft.Graph;

    [Serializable]
    public class ParticipantException : Exception
    {
            public ParticipantException(string message) : base(message)
            {
            }

            public ParticipantException(string message, Exception innerException)
                : base(message, innerException)
            {
            }

            public ParticipantException()
            {
            }

            protected ParticipantException(SerializationInfo info,
                StreamingContext context) : base(info, context)
            {
            }

    }
}

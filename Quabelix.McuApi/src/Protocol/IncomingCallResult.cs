using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class IncomingCallResult
    {

        /// <summary>
        /// Contact is the "address:port" string the handler builds.
        /// </summary>
        public IncomingCallResult(string contact)
        {
            this.Contact = contact;
        }

        private IncomingCallResult()
        {
        }

        [DataMember(Name = "contact")]
        public string Contact { get; private set; }

    }
}

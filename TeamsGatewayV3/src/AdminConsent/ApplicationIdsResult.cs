using System.Runtime.Serialization;

namespace TeamsGatewayV3.AdminConsent
{
    [DataContract]
    public sealed class ApplicationIdsResult
    {
        public ApplicationIdsResult(string clientIdGuest, string clientIdTrusted)
        {
            ClientIdGuest = clientIdGuest;
            ClientIdTrusted = clientIdTrusted;
        }

        /// <summary>
        /// A parameterless constructor for serializers that fill the properties through their
        /// private setters.
        /// </summary>
        private ApplicationIdsResult()
        {
        }

        /// <summary>
        /// These wire names are what the page's scripts read, so renaming them breaks the page.
        /// </summary>
        [DataMember(Name = "clientid_guest")]
        public string ClientIdGuest { get; private set; }

        [DataMember(Name = "clientid_trusted")]
        public string ClientIdTrusted { get; private set; }
    }
}

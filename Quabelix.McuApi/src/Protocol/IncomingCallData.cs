using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class IncomingCallData
    {
        /// <summary>
        /// All fields are carried as received, with no validation.
        /// </summary>
        public IncomingCallData
        (
            string conferenceAlias,
            string localAlias,
            string remoteAlias,
            string remoteDisplayName,
            string serviceType,
            string token,
            MediaData media,
            string participantUuid,
            string nodeAddress,
            string tenantId,
            bool treatAsTrusted)
        {
            ConferenceAlias = conferenceAlias;
            LocalAlias = localAlias;
            RemoteAlias = remoteAlias;
            RemoteDisplayName = remoteDisplayName;
            ServiceType = serviceType;
            Token = token;
            Media = media;
            ParticipantUuid = participantUuid;
            NodeAddress = nodeAddress;
            TenantId = tenantId;
            TreatAsTrusted = treatAsTrusted;
        }

        private IncomingCallData()
        {
        }

        [DataMember(Name = "conference_alias")]
        public string ConferenceAlias { get; private set; }

        [DataMember(Name = "local_alias")]
        public string LocalAlias { get; private set; }

        [DataMember(Name = "remote_alias")]
        public string RemoteAlias { get; private set; }

        [DataMember(Name = "remote_display_name")]
        public string RemoteDisplayName { get; private set; }

        [DataMember(Name = "service_type")]
        public string ServiceType { get; private set; }

        /// <summary>
        /// Passed to the call as its request token; the web logs redact it.
        /// </summary>
        [DataMember(Name = "token")]
        public string Token { get; private set; }

        [DataMember(Name = "media")]
        public MediaData Media { get; private set; }

        /// <summary>
        /// Also used as the call Id and map key, so it must be unique per active call.
        /// </summary>
        [DataMember(Name = "participant_uuid")]
        public string ParticipantUuid { get; private set; }

        [DataMember(Name = "node_address")]
        public string NodeAddress { get; private set; }

        [DataMember(Name = "tenant_id")]
        public string TenantId { get; private set; }

        /// <summary>
        /// Only logged by the handler; nothing else reads it there.
        /// </summary>
        [DataMember(Name = "treat_as_trusted")]
        public bool TreatAsTrusted { get; private set; }

        /// <summary>
        /// "teams_conference" or "teams_user".
        /// </summary>
        [DataMember(Name = "called_device_type")]
        public string CalledDeviceType { get; private set; }

        [DataMember(Name = "enable_studio_sound")]
        public bool EnableStudioSound { get; private set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class EventData
    {
        private EventData()
        {
        }

        /// <summary>
        /// Key used to look up the call in the handler's call map.
        /// </summary>
        [DataMember(Name = "participant_uuid")]
        public string ParticipantUuid { get; private set; }
        /// <summary>
        /// Events are left untyped and handed straight to the call.
        /// </summary>
        [DataMember(Name = "events")]
        public List<object> Events { get; private set; }
    }
}

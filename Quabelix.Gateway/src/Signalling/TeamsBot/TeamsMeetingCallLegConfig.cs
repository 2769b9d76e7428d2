/*
 * Holds the three lists of participant app-identity Guids that TeamsMeetingCallLeg reads in its
 * constructor and passes to the TeamsCallLeg base. The values are stored as given, with no null
 * check or copy. The peer-to-peer leg does not use this type and passes empty lists in their
 * place.
 */
using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	/// <summary>
	/// Configuration specific for calls to Teams meetings (conferences).
	/// </summary>
	public sealed class TeamsMeetingCallLegConfig
	{
		public TeamsMeetingCallLegConfig(
			IImmutableList<Guid> participantAppIdentityDenyList,
			IImmutableList<Guid> participantAppIdentityRecordingList,
			IImmutableList<Guid> participantAppIdentityDeduplicationList)
		{
			ParticipantAppIdentityDenyList = participantAppIdentityDenyList;
			ParticipantAppIdentityRecordingList = participantAppIdentityRecordingList;
			ParticipantAppIdentityDeduplicationList = participantAppIdentityDeduplicationList;
		}

		public IImmutableList<Guid> ParticipantAppIdentityDenyList { get; }

		public IImmutableList<Guid> ParticipantAppIdentityRecordingList { get; }

		public IImmutableList<Guid> ParticipantAppIdentityDeduplicationList { get; }
	}
}

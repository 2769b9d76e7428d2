using Microsoft.Graph.Calls;
using Quabelix.Gateway.Media.Pmx;
using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.TeamsBot
{
	public interface ITeamsMeetingMediaSession
	{
		IMediaSession MediaSession { get; }

		void SetAppMediaEndpoint(IAppMediaEndpoint appMediaEndpoint);

		void AppMediaEndpointReadyToReceive();

		void UpdateTagToMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap);

		void SubscribeToVbssStream(uint vbssMsi);

		void UnsubscribeFromVbssStream();

		void Disconnect();
	}

	public interface ITeamsMeetingMediaSessionFactory
	{
		/// <summary>
		/// Each session returned here is transient and should be passed to Release when it is
		/// finished.
		/// </summary>
		ITeamsMeetingMediaSessionInternal Create(Guid mediaSessionId, int numRecvSockets, int maxNumVideoSendStreams, bool allow1080p);

		void Release(ITeamsMeetingMediaSessionInternal teamsMeetingMediaSession);
	}
}

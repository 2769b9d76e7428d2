/*
 * Handles video subscriptions for the single-video-socket case. Subscribe and unsubscribe go
 * straight to the multicast video control by receive-socket index, and participant Msi map updates
 * are discarded.
 */
using System.Collections.Immutable;
using Microsoft.Skype.Bots.Media;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
	public class TeamsPeerToPeerSubscriptionManager : TeamsSubscriptionManager
	{
		private readonly IMulticastVideoReceiveStreamsSubscriptionControl videoSubscriptionControl;

		public TeamsPeerToPeerSubscriptionManager(
			int numVideoRecvSockets,
			IMulticastVideoReceiveStreamsSubscriptionControl videoSubscriptionControl,
			IVideoReceiveStreamSubscriptionControl vbssSubscriptionControl,
			ILogger logger) :
			base(numVideoRecvSockets, vbssSubscriptionControl, logger)
		{
			this.videoSubscriptionControl = videoSubscriptionControl;
		}

		protected override void SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution, PexTag participantId)
		{
			// participantId is not forwarded, so only the socket index and resolution reach the
			// control.
			videoSubscriptionControl.SubscribeToVideoStream(recvStreamIdx, videoResolution);
		}

		protected override void UnsubscribeFromVideoStream(int recvStreamIdx)
		{
			videoSubscriptionControl.UnsubscribeFromVideoStream(recvStreamIdx);
		}

		protected override void UpdateParticipantVideoMsiMapInternal(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap)
		{
			// no-op
		}
	}
}

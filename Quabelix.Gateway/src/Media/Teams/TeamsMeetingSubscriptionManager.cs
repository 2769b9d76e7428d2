/*
 * Handles video subscriptions when several receive sockets are used. Each subscribe and
 * unsubscribe is handed to a ParticipantVideoSubscriptionManager keyed by PexTag, so the
 * participant id reaches it. The base TeamsSubscriptionManager gets the socket count, the Vbss
 * control and the logger. Participant Msi map updates are filtered and re-keyed before they are
 * passed to that inner manager.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.Skype.Bots.Media;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Media.Session.Helpers;
using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
	public class TeamsMeetingSubscriptionManager : TeamsSubscriptionManager
	{
		private readonly IParticipantVideoSubscriptionManager<PexTag> participantVideoSubscriptionManager;

		/// <summary>
		/// Builds the participant manager from the same socket count and the multicast video
		/// control, then chains to the protected constructor.
		/// </summary>
		public TeamsMeetingSubscriptionManager(
			int numVideoRecvSockets,
			IMulticastVideoReceiveStreamsSubscriptionControl videoSubscriptionControl,
			IVideoReceiveStreamSubscriptionControl vbssSubscriptionControl,
			ILogger logger) :
		this(
			numVideoRecvSockets,
			new ParticipantVideoSubscriptionManager<PexTag>(numVideoRecvSockets, videoSubscriptionControl),
			vbssSubscriptionControl,
			logger)
		{
		}

		/// <summary>
		/// Accepts any IParticipantVideoSubscriptionManager, which lets a derived class supply its
		/// own.
		/// </summary>
		protected TeamsMeetingSubscriptionManager(
			int numVideoRecvSockets,
			IParticipantVideoSubscriptionManager<PexTag> participantVideoSubscriptionManager,
			IVideoReceiveStreamSubscriptionControl vbssSubscriptionControl,
			ILogger logger) :
			base(numVideoRecvSockets, vbssSubscriptionControl, logger)
		{
			// A null manager throws ArgumentNullException, and this check runs after the base
			// constructor has finished.
			this.participantVideoSubscriptionManager = participantVideoSubscriptionManager
				?? throw new ArgumentNullException(nameof(participantVideoSubscriptionManager));
		}

		protected override void SubscribeToVideoStream(int recvStreamIdx, VideoResolution videoResolution, PexTag participantId)
		{
			participantVideoSubscriptionManager.SubscribeToVideoStream(recvStreamIdx, videoResolution, participantId);
		}

		protected override void UnsubscribeFromVideoStream(int recvStreamIdx)
		{
			participantVideoSubscriptionManager.UnsubscribeFromVideoStream(recvStreamIdx);
		}

		protected override void UpdateParticipantVideoMsiMapInternal(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap)
		{
			// Entries without a VideoMsi are dropped, and keys are cast from uint to PexTag; for
			// example {5: VideoMsi 100, 7: VideoMsi null} becomes {(PexTag)5: 100}.
			participantVideoSubscriptionManager.UpdateParticipantVideoMsiMap(tagToMsiMap
				.Where(x => x.Value.VideoMsi.HasValue)
				.ToImmutableDictionary(x => (PexTag) x.Key, x => x.Value.VideoMsi.Value));
		}
	}
}

/*
 * Builds a Teams media session: the socket and stream limits, plus the supported video and Vbss
 * formats, go into a CommunicationConfiguration. A TeamsCommunicationManager is created from that
 * configuration. A subscription manager chosen by the configuration's UseSingleVideoSocket flag is
 * wired to the manager's subscription controls. All of these, with a new PmxStreamersFactory and
 * the shared MediaUtilities, go to TeamsMeetingMediaSession.
 */
using System;
using Quabelix.Gateway.Media.Pmx.Streamers;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Media;

namespace Quabelix.Gateway.Media.Teams
{
	public class TeamsMeetingMediaSessionFactory : ITeamsMeetingMediaSessionFactory
	{
		private readonly IMediaPlatform mediaPlatform;
		private readonly ILogger logger;

		public TeamsMeetingMediaSessionFactory(IMediaPlatform mediaPlatform, ILogger logger)
		{
			this.mediaPlatform = mediaPlatform;
			this.logger = logger;
		}

		public ITeamsMeetingMediaSession Create(
			Guid mediaSessionId,
			int numVideoRecvSockets,
			int maxNumVideoSendStreams,
			int maxNumPresentationSendStreams,
			bool allow1080p)
		{
			var communicationManagerConfig =
				new CommunicationConfiguration(
					mediaSessionId,
					numVideoRecvSockets,
					maxNumVideoSendStreams,
					maxNumPresentationSendStreams,
					MediaUtilities.Shared.GetSupportedVideoFormats(allow1080p),
					MediaUtilities.Shared.GetSupportedVbssFormats());

			// This must exist before the branch below, because both subscription managers take its
			// VideoSubscriptionControl and VbssSubscriptionControl.
			var communicationManager = new TeamsCommunicationManager(mediaPlatform, communicationManagerConfig, logger);

			ISubscriptionManager subscriptionManager;

			// The flag comes from the built configuration, not from a parameter here.
			if (!communicationManagerConfig.UseSingleVideoSocket)
			{
				subscriptionManager = new TeamsMeetingSubscriptionManager(
					numVideoRecvSockets,
					communicationManager.VideoSubscriptionControl,
					communicationManager.VbssSubscriptionControl,
					logger);
			}
			else
			{
				subscriptionManager = new TeamsPeerToPeerSubscriptionManager(
					numVideoRecvSockets,
					communicationManager.VideoSubscriptionControl,
					communicationManager.VbssSubscriptionControl,
					logger);
			}

			return new TeamsMeetingMediaSession(
				communicationManager,
				new PmxStreamersFactory(),
				subscriptionManager,
				MediaUtilities.Shared,
				logger);
		}
	}
}

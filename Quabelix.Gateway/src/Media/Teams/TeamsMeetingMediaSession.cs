/*
 * Bridges a Teams call and an app media endpoint in both directions. Media from the endpoint is
 * timestamped and sent through the communication manager's senders, and the endpoint's key-unit
 * requests go to the receivers. Teams audio, video and screen-sharing buffers go out through
 * streamers obtained for that endpoint. Sender request handlers are wired in the constructor and
 * removed in Dispose, while endpoint and receive handlers are removed by Disconnect.
 * SetAppMediaEndpoint has to run before AppMediaEndpointReadyToReceive, because the receive
 * handlers and the first VSRs use the streamers and the endpoint.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Pmx.Streamers;
using Quabelix.Logging;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Media;
using Quabelix.TeamsSDK.Media.Session.Streams;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Teams
{
	public class TeamsMeetingMediaSession : ThreadSafeDisposable, ITeamsMeetingMediaSession
	{
		/// <summary>
		/// Guards appMediaEndpointReady together with the VSR sends. Each source request then
		/// either sees the endpoint ready and sends its own VSR, or leaves the first VSR in
		/// AppMediaEndpointReadyToReceive to carry its formats.
		/// </summary>
		private readonly object videoSendSubscriptionLock = new object();
		/// <summary>
		/// Serializes streamer setup against tag map updates, so a map either reaches configured
		/// streamers or is parked in delayedTagToMsiMap.
		/// </summary>
		private readonly object updateTagToMsiMapLock = new object();

		private readonly ICommunicationManager communicationManager;
		private readonly ISubscriptionManager subscriptionManager;
		private readonly IPmxStreamersFactory pmxStreamers;
		private readonly IMediaUtilities mediaUtilities;

		/// <summary>
		/// Holds the latest map that arrived before the streamers existed, overwriting any earlier
		/// parked map. It is null when nothing is waiting.
		/// </summary>
		private IImmutableDictionary<uint, ParticipantMsiDesc> delayedTagToMsiMap;

		private IPmxVideoStreamer pmxVideoStreamer;
		private IPmxAudioStreamer pmxAudioStreamer;
		private IPmxPresentationStreamer pmxPresentationStreamer;

		private IAppMediaEndpoint appMediaEndpoint;
		private bool appMediaEndpointReady;

		/// <summary>
		/// Formats from the last camera source request. A key frame request is answered with the
		/// position of its format in this list.
		/// </summary>
		private IImmutableList<VideoFormat> requestedSendVideoFormats = ImmutableList<VideoFormat>.Empty;
		/// <summary>
		/// Budget that MakeVsrEntries splits across the requested formats, 10,000,000 bit/s.
		/// </summary>
		private uint availableVideoBitRate = 10 * 1000 * 1000;

		private IImmutableList<VideoFormat> requestedSendVbssFormats = ImmutableList<VideoFormat>.Empty;
		private uint availableVbssBitRate = 10 * 1000 * 1000;

		/// <summary>
		/// Zero until the first GetTimeStamp call stores the platform timestamp. Audio, video and
		/// presentation share this one base.
		/// </summary>
		private long baseTimestamp;
		private int dying;

		public TeamsMeetingMediaSession(
			ICommunicationManager communicationManager,
			IPmxStreamersFactory pmxStreamers,
			ISubscriptionManager subscriptionManager,
			IMediaUtilities mediaUtilities,
			ILogger logger)
		{
			Logger = logger;
			this.mediaUtilities = mediaUtilities;
			this.communicationManager = communicationManager;
			this.pmxStreamers = pmxStreamers;
			this.subscriptionManager = subscriptionManager;

			MediaSessionDescription = communicationManager.MediaSession.GetMediaSessionDescriptor();

			// These sender handlers stay attached across Disconnect and are removed only in
			// Dispose.
			this.communicationManager.VideoSender.VideoKeyFrameRequest += SimulcastVideoSenderSimulcastVideoKeyFrameRequest;
			this.communicationManager.VideoSender.VideoSourceRequest += SimulcastVideoSenderSimulcastVideoSourceRequest;

			// VBSS
			this.communicationManager.VbssSender.VideoKeyFrameRequest += SimulcastVbssSenderSimulcastVideoKeyFrameRequest;
			this.communicationManager.VbssSender.VideoSourceRequest += SimulcastVbssSenderSimulcastVideoSourceRequest;
		}

		public IMediaSession MediaSessionDescription { get; }

		private bool IsDying => Volatile.Read(ref dying) != 0;

		private ILogger Logger { get; }

		public void SetAppMediaEndpoint(IAppMediaEndpoint endpoint)
		{
			appMediaEndpoint = endpoint;
			SubscribeAppMediaEndpointEvents(appMediaEndpoint);

			lock (updateTagToMsiMapLock)
			{
				(pmxAudioStreamer, pmxVideoStreamer, pmxPresentationStreamer) = pmxStreamers.GetPmxStreamers(appMediaEndpoint);
				// UpdateTagToMsiMap takes updateTagToMsiMapLock again. Monitor locks are
				// reentrant, so the same thread does not block here.
				if (delayedTagToMsiMap != null)
				{
					UpdateTagToMsiMap(delayedTagToMsiMap);
					delayedTagToMsiMap = null;
				}
			}
		}

		public void AppMediaEndpointReadyToReceive()
		{
			((IMulticastVideoReceiveStreams)communicationManager.VideoReceiver).MulticastVideoStreamBufferReceived += OnMulticastVideoStreamBufferReceived;

			((IVideoReceiveStream)communicationManager.VbssReceiver).VideoBufferReceived += OnVbssVideoBufferReceived;

			communicationManager.AudioReceiver.AudioBufferReceived += OnAudioBufferReceived;

			// A source request that arrives during this block waits, then sees the flag true and
			// sends its own VSR.
			lock (videoSendSubscriptionLock)
			{
				appMediaEndpointReady = true;
				SendVideoVsr(); // Initial VSR even if VSD hasn't happen or formats are equal to last VSD formats.
				SendVbssVsr();
			}
		}

		public void UpdateTagToMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap)
		{
			lock (updateTagToMsiMapLock)
			{
				// Only the audio and video streamers receive the map, although all three must
				// exist.
				if (WasProperlyConfigured())
				{
					pmxAudioStreamer.Configure(new PmxStreamerConfiguration(tagToMsiMap));
					pmxVideoStreamer.Configure(new PmxStreamerConfiguration(tagToMsiMap));
					subscriptionManager.UpdateParticipantVideoMsiMap(tagToMsiMap);
				}
				else
				{
					delayedTagToMsiMap = tagToMsiMap;
				}
			}
		}


		public void SubscribeToVbssStream(uint vbssMsi)
			=> subscriptionManager.UpdateVbssStreamSubscription(vbssMsi);

		/// <summary>
		/// Null clears the screen-sharing subscription.
		/// </summary>
		public void UnsubscribeFromVbssStream()
			=> subscriptionManager.UpdateVbssStreamSubscription(null);


		public void Disconnect()
		{
			Logger.Debug("Disconnecting");
			// Only the first call gets past this check. Sender handlers stay attached until
			// Dispose.
			if (!TrySetDying())
			{
				return;
			}

			UnsubscribeAppMediaEndpointEvents(appMediaEndpoint);

			// Unregister events
			((IMulticastVideoReceiveStreams)communicationManager.VideoReceiver).MulticastVideoStreamBufferReceived -= OnMulticastVideoStreamBufferReceived;
			((IVideoReceiveStream)communicationManager.VbssReceiver).VideoBufferReceived -= OnVbssVideoBufferReceived;

			communicationManager.AudioReceiver.AudioBufferReceived -= OnAudioBufferReceived;
		}

		/// <summary>
		/// Removes the sender handlers added in the constructor and disposes the communication
		/// manager. Endpoint and receive handlers are removed only by Disconnect.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Logger.Debug()
					.Message("Disposing")
					.Add("dying", dying)
					.Write();

				communicationManager.VideoSender.VideoKeyFrameRequest -= SimulcastVideoSenderSimulcastVideoKeyFrameRequest;
				communicationManager.VideoSender.VideoSourceRequest -= SimulcastVideoSenderSimulcastVideoSourceRequest;

				// VBSS
				communicationManager.VbssSender.VideoKeyFrameRequest -= SimulcastVbssSenderSimulcastVideoKeyFrameRequest;
				communicationManager.VbssSender.VideoSourceRequest -= SimulcastVbssSenderSimulcastVideoSourceRequest;

				communicationManager.Dispose();
			}
		}

		private static IImmutableList<VsrEntry> MakeVsrEntries(IImmutableList<VideoFormat> videoFormats,
			uint availableBitRate)
		{
			// Splits availableBitRate in proportion to each format's pixel rate, then caps each
			// share at the format's BitRate. Example: 640x360@30 and 1280x720@30 give 6912000 and
			// 27648000, 34560000 in total. At 10000000 that yields 2000000 and 8000000 before the
			// cap. An empty list builds no entries.
			var totalVideoFormatsPixels = videoFormats.Sum(vf => vf.Width * vf.Height * vf.FrameRate);
			var bitsPerPixel = (float) availableBitRate / totalVideoFormatsPixels;

			return videoFormats.Select(vf =>
			{
				var thisVideoFormatPixels = vf.Width * vf.Height * vf.FrameRate;
				var bitRate = (uint) (thisVideoFormatPixels * bitsPerPixel);
				return new VsrEntry(vf.Width, vf.Height, Math.Min(bitRate, vf.BitRate), vf.FrameRate);
			}).ToImmutableList();
		}

		/// <summary>
		/// CompareExchange swaps 0 for 1 atomically, so exactly one caller sees true.
		/// </summary>
		private bool TrySetDying() => Interlocked.CompareExchange(ref dying, 1, 0) == 0;

		#region Pmx event handling

		private void OnAppMediaAudioReceived(object sender, AppAudioMediaReceivedEventArgs e)
		{
			var buffer = new MemoryPoolAudioSendBuffer(e.Data, new AudioFormat(), GetTimeStamp(e.TimeStamp));
			communicationManager.AudioSender.SendAudioBuffer(buffer);
		}

		private void OnAppMediaVideoReceived(object sender, AppVideoMediaReceivedEventArgs e)
		{
			// Width, height and frame rate must map to an H.264 format, or the frame is dropped
			// after a warning.
			var videoFormat = mediaUtilities.FindH264VideoFormat(e.Width, e.Height, e.FrameRate);
			if (videoFormat == null)
			{
				Logger.Warn()
					.Message("Could not find matching VideoFormat. Dropping data.")
					.Add("Width", e.Width)
					.Add("Height", e.Height)
					.Add("FrameRate", (float) e.FrameRate.FpsN / e.FrameRate.FpsD)
					.Write();
				return;
			}

			var buffer = new MemoryPoolVideoSendBuffer(e.Data, videoFormat, GetTimeStamp(e.TimeStamp));
			communicationManager.VideoSender.SendVideoBuffer(buffer);
		}

		private long GetTimeStamp(ulong timeGst)
		{
			// Divides the incoming time by 100 and adds the base. For example, 40000000 becomes
			// base plus 400000.
			var time = (long) (timeGst / 100);

			// The base is taken on the first call only, so every later time is an offset from that
			// moment.
			if (baseTimestamp == 0)
			{
				baseTimestamp = Microsoft.Skype.Bots.Media.MediaPlatform.GetCurrentTimestamp();
			}

			return baseTimestamp + time;
		}

		private void OnAppMediaPresentationReceived(object sender, AppVideoMediaReceivedEventArgs e)
		{
			var videoFormat = mediaUtilities.FindH264VideoFormat(e.Width, e.Height, e.FrameRate);
			if (videoFormat == null)
			{
				Logger.Warn()
					.Message("Could not find matching VideoFormat. Dropping vbss data")
					.Add("Width", e.Width)
					.Add("Height", e.Height)
					.Add("FrameRate", (float) e.FrameRate.FpsN / e.FrameRate.FpsD)
					.Write();
				return;
			}

			var buffer = new MemoryPoolVideoSendBuffer(e.Data, videoFormat, GetTimeStamp(e.TimeStamp));
			communicationManager.VbssSender.SendVideoBuffer(buffer);
		}

		private void OnAppMediaVideoKeyUnitRequest(object sender, AppVideoKeyUnitRequestEventArgs e)
		{
			Logger.Debug(logOp => logOp.Message("VideoKeyUnitRequest received")
				.Add("StreamIdx", e.StreamIdx));
			communicationManager.VideoReceiver.RequestKeyFrame(e.StreamIdx);
		}

		private void OnAppMediaPresentationKeyUnitRequest(object sender, EventArgs e)
		{
			Logger.Debug(logOp => logOp.Message("PresentationKeyUnitRequest received"));
			communicationManager.VbssReceiver.RequestKeyFrame();
		}

		/// <summary>
		/// Hooked only in AppMediaEndpointReadyToReceive, after SetAppMediaEndpoint has created the
		/// streamer used here.
		/// </summary>
		private void OnAudioBufferReceived(object sender, AudioBufferReceivedEventArgs e)
			=> pmxAudioStreamer.Send(TeamsEventsHelper.GetAudioData(e));

		private void SimulcastVideoSenderSimulcastVideoSourceRequest(object sender, H264SimulcastVideoSourceRequestEventArgs e)
		{
			// Stored before the lock is taken, so the first VSR in AppMediaEndpointReadyToReceive
			// uses the newest formats even before the endpoint is ready.
			requestedSendVideoFormats = e.RequestedVideoFormats;

			lock (videoSendSubscriptionLock)
			{
				if (appMediaEndpointReady)
				{
					SendVideoVsr();
				}
			}
		}

		private void SimulcastVideoSenderSimulcastVideoKeyFrameRequest(object sender, H264SimulcastVideoKeyFrameRequestEventArgs e)
		{
			// With 180p, 360p and 720p requested, a key frame request for 720p sends index 2. A
			// format that is not in the list is ignored.
			var formatIndex = requestedSendVideoFormats.IndexOf(e.VideoFormat);

			if (formatIndex == -1)
			{
				return;
			}

			// A request that arrives before SetAppMediaEndpoint is dropped.
			appMediaEndpoint?.SendVideoKeyFrameRequest(formatIndex);
		}

		private void OnMulticastVideoStreamBufferReceived(object sender, MulticastVideoStreamBufferReceivedEventArgs e)
			=> pmxVideoStreamer.Send(TeamsEventsHelper.GetVideoData(e));

		private void SimulcastVbssSenderSimulcastVideoSourceRequest(object sender, H264SimulcastVideoSourceRequestEventArgs e)
		{
			requestedSendVbssFormats = e.RequestedVideoFormats;

			lock (videoSendSubscriptionLock)
			{
				if (appMediaEndpointReady)
				{
					SendVbssVsr();
				}
			}
		}

		private void SimulcastVbssSenderSimulcastVideoKeyFrameRequest(object sender, H264SimulcastVideoKeyFrameRequestEventArgs e)
		{
			// Same index lookup, against the screen-sharing formats.
			var formatIndex = requestedSendVbssFormats.IndexOf(e.VideoFormat);

			if (formatIndex == -1)
			{
				return;
			}

			appMediaEndpoint?.SendPresentationKeyFrameRequest(formatIndex);
		}

		private void OnVbssVideoBufferReceived(object sender, VideoBufferReceivedEventArgs e)
			=> pmxPresentationStreamer.Send(TeamsEventsHelper.GetVideoData(e));

		private void OnVsrReceived(object sender, VsrReceivedEventArgs e)
			=> subscriptionManager.UpdateVideoStreamSubscriptions(TeamsEventsHelper.GetSubscriberData(e));

		/// <summary>
		/// Called only under videoSendSubscriptionLock once the endpoint is ready, so
		/// appMediaEndpoint is dereferenced directly.
		/// </summary>
		private void SendVideoVsr()
		{
			var entries = MakeVsrEntries(requestedSendVideoFormats, availableVideoBitRate);
			appMediaEndpoint.SendVideoVsr(entries);
		}

		private void SendVbssVsr()
		{
			var entries = MakeVsrEntries(requestedSendVbssFormats, availableVbssBitRate);
			appMediaEndpoint.SendPresentationVsr(entries);
		}

		/// <summary>
		/// Each handler added here has a matching removal in UnsubscribeAppMediaEndpointEvents.
		/// </summary>
		private void SubscribeAppMediaEndpointEvents(IAppMediaEndpoint endpoint)
		{
			endpoint.AudioMediaReceived += OnAppMediaAudioReceived;
			endpoint.VideoMediaReceived += OnAppMediaVideoReceived;
			endpoint.PresentationMediaReceived += OnAppMediaPresentationReceived;
			endpoint.VideoKeyUnitRequest += OnAppMediaVideoKeyUnitRequest;
			endpoint.PresentationKeyUnitRequest += OnAppMediaPresentationKeyUnitRequest;
			endpoint.VsrReceived += OnVsrReceived;
		}

		/// <summary>
		/// Unsubscribes from IAppMediaEndpoint events.
		/// </summary>
		private void UnsubscribeAppMediaEndpointEvents(IAppMediaEndpoint endpoint)
		{
			// Checks the field rather than the parameter. Disconnect passes the field, so the two
			// are the same there.
			if (appMediaEndpoint != null)
			{
				endpoint.AudioMediaReceived -= OnAppMediaAudioReceived;
				endpoint.VideoMediaReceived -= OnAppMediaVideoReceived;
				endpoint.PresentationMediaReceived -= OnAppMediaPresentationReceived;
				endpoint.VideoKeyUnitRequest -= OnAppMediaVideoKeyUnitRequest;
				endpoint.PresentationKeyUnitRequest -= OnAppMediaPresentationKeyUnitRequest;
				endpoint.VsrReceived -= OnVsrReceived;
			}
		}
		#endregion

		/// <summary>
		/// True once SetAppMediaEndpoint has obtained all three streamers. Until then, tag maps are
		/// parked.
		/// </summary>
		private bool WasProperlyConfigured()
		{
			return pmxAudioStreamer != null
				&& pmxVideoStreamer != null
				&& pmxPresentationStreamer != null;
		}
	}
}

/*
 * Builds the gateway's side of the media negotiation with an MCU and configures an RTP media
 * endpoint from both sides. CreateLocalMedia picks a random base SSRC and derives the local video
 * and presentation SSRCs from it, registers them on the endpoint and sets the receive codecs.
 * ProcessRemoteMedia registers the MCU's SSRCs, the send codecs and bandwidths, the SRTP keys and
 * the remote ports. The three SRTP keys are generated once per instance and used by both methods,
 * so one instance must serve both calls for a given endpoint.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Logging;
using Quabelix.McuApi.Protocol;
using Quabelix.PmxSharp;

namespace Quabelix.Gateway.Signalling.Mcu
{
  /// <summary>
  /// Represents a media offer/answer from the Mcu's perspective.
  /// </summary>
  internal class OfferAnswer : IOfferAnswer
  {
    private const int AudioBandwidthKbps = 64;
    private const int VideoBandwidthKbps = 2048;
    private const int PresentationBandwidthKbps = 2048;
    /// <summary>
    /// 64 + 2048 + 2048 = 4160 kbps, passed as the session limit to SetSendDescription.
    /// </summary>
    private const int SessionBandwidthKbps = AudioBandwidthKbps + VideoBandwidthKbps + PresentationBandwidthKbps;
    /// <summary>
    /// Gap between consecutive local video SSRCs, leaving room for each stream's RTX SSRC at +1.
    /// </summary>
    private const uint VideoSsrcRange = 100;

    private static readonly RNGCryptoServiceProvider RngCsp = new RNGCryptoServiceProvider();

    private readonly int numOutputVideoStreams;
    private readonly int numInputVideoSimulcastStreams;
    private readonly Random random = new Random();

    private readonly string audioSdes = CreateSdes();
    private readonly string videoSdes = CreateSdes();
    private readonly string presentationSdes = CreateSdes();

    #region Constructors

    public OfferAnswer(int numOutputVideoStreams, int numInputVideoSimulcastStreams, ILogger logger)
    {
      this.numOutputVideoStreams = numOutputVideoStreams;
      this.numInputVideoSimulcastStreams = numInputVideoSimulcastStreams;
      Logger = logger;
    }

    #endregion

    #region Properties

    private ILogger Logger { get; }

    #endregion

    #region IOfferAnswer Interface

    public MediaData CreateLocalMedia(IRtpMediaEndpoint rtpMediaEndpoint)
    {
      // Random.Next excludes its upper bound, so the base lies between 1 and int.MaxValue - 1. For
      // small stream counts, the derived SSRCs therefore stay below 2^32.
      var baseSsrc = Convert.ToUInt32(random.Next(1, int.MaxValue));

      var localPublicAudioPorts = rtpMediaEndpoint.LocalPublicAudioPorts;
      var localPublicVideoPorts = rtpMediaEndpoint.LocalPublicVideoPorts;
      var localPublicPresentationPorts = rtpMediaEndpoint.LocalPublicPresentationPorts;

      var audioData = new AudioData(localPublicAudioPorts.Rtp.Ip.ToString(), localPublicAudioPorts.Rtp.Port, audioSdes);
      // With a base of 5000 and two output streams, the video SSRCs are 5000 and 5100, and the
      // presentation SSRC is 5200.
      var videoData = new VideoData(localPublicVideoPorts.Rtp.Ip.ToString(), localPublicVideoPorts.Rtp.Port, videoSdes, Enumerable.Range(0, numOutputVideoStreams).Select(x => (uint)(baseSsrc + x * VideoSsrcRange)).ToImmutableList());
      var presentationData = new PresentationData(localPublicPresentationPorts.Rtp.Ip.ToString(), localPublicPresentationPorts.Rtp.Port, presentationSdes, (uint)(baseSsrc + numOutputVideoStreams * VideoSsrcRange));

      var localMedia = new MediaData(audioData, videoData, presentationData);

      // Each local SSRC is paired with an RTX SSRC one higher, for example 5000/5001 and
      // 5100/5101, then 5200/5201 for presentation.
      for (var index = 0; index < numOutputVideoStreams; index++)
      {
        var videoSsrc = localMedia.Video.Ssrcs[index];
        var rtxSsrc = videoSsrc + 1;

        rtpMediaEndpoint.AddLocalVideoStreamSsrc(index, videoSsrc, rtxSsrc);
      }

      var presentationSsrc = localMedia.Presentation.Ssrc;
      var presentationRtxSsrc = presentationSsrc + 1;

      rtpMediaEndpoint.AddLocalPresentationStreamSsrc(presentationSsrc, presentationRtxSsrc);

      Logger.Info(nameof(rtpMediaEndpoint.SetReceiveDescription));
      rtpMediaEndpoint.SetReceiveDescription(
        new RtpAudioReceiveDescription(Codec.Opus, RtpPayloadType.dynamic96),
        new RtpVideoReceiveDescription(Codec.H264, RtpPayloadType.dynamic97, RtpPayloadType.dynamic98), // Content
        new RtpVideoReceiveDescription(Codec.H264, RtpPayloadType.dynamic99, RtpPayloadType.dynamic100) // Person
      );

      return localMedia;
    }

    public void ProcessRemoteMedia(MediaData remoteMedia, IRtpMediaEndpoint rtpMediaEndpoint)
    {
      // Each pair uses the advertised port and the port above it on the same address, for example
      // 40000 and 40001. IPAddress.Parse throws on an address it cannot parse.
      var remoteAudioPorts = new RtpPortPair(new RtpPort(IPAddress.Parse(remoteMedia.Audio.Address), remoteMedia.Audio.Port),
                                             new RtpPort(IPAddress.Parse(remoteMedia.Audio.Address), remoteMedia.Audio.Port + 1));

      var remoteVideoPorts = new RtpPortPair(new RtpPort(IPAddress.Parse(remoteMedia.Video.Address), remoteMedia.Video.Port),
                                             new RtpPort(IPAddress.Parse(remoteMedia.Video.Address), remoteMedia.Video.Port + 1));

      var remotePresentationPorts = new RtpPortPair(new RtpPort(IPAddress.Parse(remoteMedia.Presentation.Address), remoteMedia.Presentation.Port),
                                                    new RtpPort(IPAddress.Parse(remoteMedia.Presentation.Address), remoteMedia.Presentation.Port + 1));

      // The remote video SSRC list must hold at least numOutputVideoStreams entries, or indexing
      // it throws.
      for (var index = 0; index < numOutputVideoStreams; index++)
      {
        var videoSsrc = remoteMedia.Video.Ssrcs[index];
        var rtxSsrc = videoSsrc + 1;

        rtpMediaEndpoint.AddRemoteVideoStreamSsrc(index, videoSsrc, rtxSsrc);

        // Only the first remote stream gets extra SSRCs, spaced by 2 so each keeps its RTX at +1.
        // A remote SSRC of 7000 with three simulcast streams adds 7002/7003 and 7004/7005 after
        // 7000/7001.
        if (index == 0)
        {
          //the gateway does not participate in simulcast, so all SVC streams appear as receive streams from the gateway's point of view
          for (uint svcSimulcastStream = 1; svcSimulcastStream < numInputVideoSimulcastStreams; svcSimulcastStream++)
          {
            var simulcastSsrc = (uint)(videoSsrc + svcSimulcastStream * 2);
            var simulcastRtxSsrc = simulcastSsrc + 1;
            rtpMediaEndpoint.AddRemoteVideoStreamSsrc(index, simulcastSsrc, simulcastRtxSsrc);
          }
        }
      }

      var remotePresentationSsrc = remoteMedia.Presentation.Ssrc;
      // Unlike video, counting starts at 0, so the base presentation SSRC is registered here too.
      // A base of 9000 with three streams gives 9000/9001, 9002/9003 and 9004/9005; a count of 0
      // registers none.
      for (uint svcSimulcastStream = 0; svcSimulcastStream < numInputVideoSimulcastStreams; svcSimulcastStream++)
      {
        var simulcastSsrc = (uint)(remotePresentationSsrc + svcSimulcastStream * 2);
        var simulcastRtxSsrc = simulcastSsrc + 1;
        rtpMediaEndpoint.AddRemotePresentationStreamSsrc(simulcastSsrc, simulcastRtxSsrc);
      }

      Logger.Info("*** setsend description 96-100");
      rtpMediaEndpoint.SetSendDescription(SessionBandwidthKbps,
        new RtpAudioSendDescription(AudioBandwidthKbps, Codec.Opus, RtpPayloadType.dynamic96),
        new RtpVideoSendDescription(VideoBandwidthKbps, Codec.H264, RtpPayloadType.dynamic97, RtpPayloadType.dynamic98), // Content
        new RtpVideoSendDescription(VideoBandwidthKbps, Codec.H264, RtpPayloadType.dynamic99, RtpPayloadType.dynamic100) // Person
      );

      // Each medium pairs this instance's own key, the one CreateLocalMedia placed in the local
      // media, with the key the MCU sent.
      rtpMediaEndpoint.SetAudioSrtpKeys(audioSdes, remoteMedia.Audio.Crypto);
      rtpMediaEndpoint.SetVideoSrtpKeys(videoSdes, remoteMedia.Video.Crypto);
      rtpMediaEndpoint.SetPresentationSrtpKeys(presentationSdes, remoteMedia.Presentation.Crypto);

      rtpMediaEndpoint.SetRemoteAudioPorts(remoteAudioPorts);
      rtpMediaEndpoint.SetRemoteVideoPorts(remoteVideoPorts);
      rtpMediaEndpoint.SetRemotePresentationPorts(remotePresentationPorts);
    }

    #endregion

    private static string CreateSdes()
    {
      // The 44 random bytes are the 32-byte key plus the 12-byte salt of AEAD_AES_256_GCM, sent
      // inline as base64.
      byte[] key = new byte[44];
      RngCsp.GetBytes(key);
      return $"AEAD_AES_256_GCM inline:{Convert.ToBase64String(key)}";
    }
  }
}

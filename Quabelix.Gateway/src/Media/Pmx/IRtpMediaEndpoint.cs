/*
 * RTP transport setup for audio, video and presentation. It exposes local public port pairs and
 * sets remote port pairs. It takes local and remote stream SSRCs, each paired with an RTX SSRC,
 * plus receive and send descriptions and SRTP keys for each media type. Video SSRCs are keyed by
 * stream index, while presentation has a single stream.
 */
using Quabelix.PmxSharp;

namespace Quabelix.Gateway.Media.Pmx
{
    public interface IRtpMediaEndpoint : IMediaEndpoint
    {
        RtpPortPair LocalPublicAudioPorts { get; }
        RtpPortPair LocalPublicVideoPorts { get; }
        RtpPortPair LocalPublicPresentationPorts { get; }

        void SetRemoteAudioPorts(RtpPortPair remoteAudioPorts);
        void SetRemoteVideoPorts(RtpPortPair remoteVideoPorts);
        void SetRemotePresentationPorts(RtpPortPair remotePresentationPorts);

        void AddLocalVideoStreamSsrc(int streamIdx, uint localVideoSsrc, uint localRtxSsrc);
        void AddLocalPresentationStreamSsrc(uint localPresentationSsrc, uint localRtxSsrc);

        void SetReceiveDescription(RtpAudioReceiveDescription audioRecvDesc,
            RtpVideoReceiveDescription videoRecvDesc, RtpVideoReceiveDescription presentationRecvDesc);

        void AddRemoteVideoStreamSsrc(int streamIdx, uint remoteVideoSsrc, uint remoteRtxSsrc);
        void AddRemotePresentationStreamSsrc(uint remotePresentationSsrc, uint remoteRtxSsrc);

        /// <summary>
        /// The session bandwidth is one value in kilobits per second, set together with all three
        /// per-media send descriptions.
        /// </summary>
        void SetSendDescription(int sessionBandwidthKbps, RtpAudioSendDescription audioSendDesc,
            RtpVideoSendDescription videoSendDesc, RtpVideoSendDescription presentationSendDesc);

        /// <summary>
        /// Each media type takes its own pair of string keys, one to encrypt and one to decrypt.
        /// </summary>
        void SetAudioSrtpKeys(string encKey, string decKey);
        void SetVideoSrtpKeys(string encKey, string decKey);
        void SetPresentationSrtpKeys(string encKey, string decKey);
    }
}

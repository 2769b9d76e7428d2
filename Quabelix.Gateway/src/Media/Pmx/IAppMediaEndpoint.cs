/*
 * App-facing media endpoint that raises events for received audio, video and presentation media,
 * for key unit requests and for VSR. It sends audio, video and presentation buffers, key frame
 * requests and VSR entries.
 */
using System;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.Pmx
{
    public interface IAppMediaEndpoint : IMediaEndpoint
    {
        event EventHandler<AppAudioMediaReceivedEventArgs> AudioMediaReceived;
        event EventHandler<AppVideoMediaReceivedEventArgs> VideoMediaReceived;
        event EventHandler<AppVideoMediaReceivedEventArgs> PresentationMediaReceived;
        event EventHandler<AppVideoKeyUnitRequestEventArgs> VideoKeyUnitRequest;
        event EventHandler<EventArgs> PresentationKeyUnitRequest;
        event EventHandler<VsrReceivedEventArgs> VsrReceived;

        int NumVideoInputStreams { get; }

        /// <summary>
        /// Audio goes out as a raw buffer with its sample rate and an optional array of tags, while
        /// video and presentation go out as H.264 buffers.
        /// </summary>
        void SendRawAudioBuffer(byte[] data, int sampleRate, uint[] tags = null);
        /// <summary>
        /// Video is sent per input stream index and can carry at most one optional tag.
        /// </summary>
        void SendH264VideoBuffer(int videoInputStreamIdx, byte[] data, uint? tag = null);
        void SendH264PresentationBuffer(byte[] data);
        void SendVideoKeyFrameRequest(int sendIdx);
        void SendPresentationKeyFrameRequest(int sendIdx);

        void SendVideoVsr(IImmutableList<VsrEntry> entries);
        void SendPresentationVsr(IImmutableList<VsrEntry> entries);
    }
}

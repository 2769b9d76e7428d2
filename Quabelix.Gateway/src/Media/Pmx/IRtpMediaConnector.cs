/*
 * RTP-side media call leg that is also an RTP endpoint and disposable. It exposes input handles
 * for audio, video and presentation, and connects its own outputs to other input handles. It
 * raises VsrReceived and sends VSR. Unlike the app connector it has a list of presentation inputs
 * and a single presentation output.
 */
using Quabelix.PmxSharp;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Quabelix.Gateway.Media.Pmx
{
    public interface IRtpMediaConnector : IMediaCallLeg, IRtpMediaEndpoint, IDisposable
    {
        event EventHandler<VsrReceivedEventArgs> VsrReceived;

        int NumVideoOutputs { get; }

        IInputHandle AudioInput { get; }
        IReadOnlyList<IInputHandle> VideoInputs { get; }
        IReadOnlyList<IInputHandle> PresentationInputs { get; }

        void ConnectAudioOutput(IInputHandle input);
        void ConnectVideoOutput(int outputIdx, IInputHandle input);
        void ConnectPresentationOutput(IInputHandle input);

        /// <summary>
        /// Video VSR is addressed by stream index and tag, while presentation VSR takes only the
        /// entries.
        /// </summary>
        void SendVideoVsr(int streamIdx, uint tag, IImmutableList<VsrEntry> vsrEntries);
        void SendPresentationVsr(IImmutableList<VsrEntry> vsrEntries);
    }
}

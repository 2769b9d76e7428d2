/*
 * App-side media call leg that is also an app media endpoint and disposable. It exposes one audio
 * input handle, a list of video input handles and one presentation input handle. Its own outputs
 * are wired to input handles by the Connect methods, with video and presentation outputs chosen by
 * index. It raises VSR-sent events for video and presentation, and OnVsrReceived passes it
 * received VSR.
 */
using Quabelix.PmxSharp;

using System;
using System.Collections.Generic;

namespace Quabelix.Gateway.Media.Pmx
{
    public interface IAppMediaConnector : IMediaCallLeg, IAppMediaEndpoint, IDisposable
    {
        event AppVsrSentEventHandler VideoVsrSent;
        event AppVsrSentEventHandler PresentationVsrSent;

        int NumVideoOutputs { get; }
        int NumPresentationOutputs { get; }

        IInputHandle AudioInput { get; }
        IReadOnlyList<IInputHandle> VideoInputs { get; }
        IInputHandle PresentationInput { get; }

        void ConnectAudioOutput(IInputHandle input);
        void ConnectVideoOutput(int outputIdx, IInputHandle input);
        void ConnectPresentationOutput(int outputIdx, IInputHandle input);

        void OnVsrReceived(VsrReceivedEventArgs eventArgs);
    }
}

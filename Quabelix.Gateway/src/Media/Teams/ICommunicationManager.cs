/*
 * Disposable holder of one media session and its streams. It exposes an audio receive and send
 * pair, and H.264 video with multicast receive, simulcast send and a subscription control. It also
 * exposes a VBSS path with one H.264 receive stream, simulcast send and its own subscription
 * control.
 */
using System;

using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;

using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
    public interface ICommunicationManager : IDisposable
    {
        IMediaSession MediaSession { get; }

        IAudioReceiveStream AudioReceiver { get; }
        IAudioSendStream AudioSender { get; }

        IH264MulticastVideoReceiveStreams VideoReceiver { get; }
        IH264SimulcastVideoSendStreams VideoSender { get; }
        IMulticastVideoReceiveStreamsSubscriptionControl VideoSubscriptionControl { get; }

        IH264VideoReceiveStream VbssReceiver { get; }
        IH264SimulcastVideoSendStreams VbssSender { get; }
        IVideoReceiveStreamSubscriptionControl VbssSubscriptionControl { get; }
    }
}

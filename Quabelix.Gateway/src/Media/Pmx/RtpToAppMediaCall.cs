/*
 * Joins an RTP-facing caller leg to an app-facing callee leg by feeding each side's inputs into
 * the other side's outputs. It also relays VSR messages between the two legs. Connect builds the
 * media links and subscribes three VSR handlers. Disconnect removes only those subscriptions, and
 * Dispose disposes both connectors.
 */
using System.Collections.Immutable;
using System.Linq;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class RtpToAppMediaCall : ThreadSafeDisposable, IMediaCall<IRtpMediaConnector, IAppMediaConnector>
    {
        private readonly IRtpMediaConnector rtpMediaConnector;
        private readonly IAppMediaConnector appMediaConnector;

        public RtpToAppMediaCall(IMediaCallLeg callerLeg, IMediaCallLeg calleeLeg, ILogger logger)
        {
            // Direct casts throw InvalidCastException at construction if either leg is not the
            // expected connector type.
            this.rtpMediaConnector = (IRtpMediaConnector)callerLeg;
            this.appMediaConnector = (IAppMediaConnector)calleeLeg;
            this.Logger            = logger;
        }

        public IMediaEndpoint CallerMediaEndpoint => this.rtpMediaConnector;
        public IMediaEndpoint CalleeMediaEndpoint => this.appMediaConnector;

        private ILogger Logger { get; }

        public void Connect()
        {
            Logger.Info("Connecting media");

            // From RTP to App
            appMediaConnector.ConnectAudioOutput(rtpMediaConnector.AudioInput);

            // Each RTP video input is paired with its position, so app output slot i receives RTP
            // input i. For example, three inputs go to slots 0, 1 and 2.
            foreach (var (input, i) in rtpMediaConnector.VideoInputs.Select((x, idx) => (x, idx)))
            {
                appMediaConnector.ConnectVideoOutput(i, input);
            }

            // Presentation inputs are mapped by position in the same way as video.
            foreach (var (input, i) in rtpMediaConnector.PresentationInputs.Select((x, idx) => (x, idx)))
            {
                appMediaConnector.ConnectPresentationOutput(i, input);
            }

            // From App to RTP
            rtpMediaConnector.ConnectAudioOutput(appMediaConnector.AudioInput);

            foreach (var (input, i) in appMediaConnector.VideoInputs.Select((x, idx) => (x, idx)))
            {
                rtpMediaConnector.ConnectVideoOutput(i, input);
            }

            // The app side exposes a single presentation input, so no slot index is passed in this
            // direction.
            rtpMediaConnector.ConnectPresentationOutput(appMediaConnector.PresentationInput);

            // VSR
            appMediaConnector.VideoVsrSent        += this.OnAppMediaConnector_VideoVsrSent;
            // Video and presentation VSRs from the app reach the RTP side through separate
            // handlers. VSRs received on RTP go back to the app.
            appMediaConnector.PresentationVsrSent += this.OnAppMediaConnector_PresentationVsrSent;
            rtpMediaConnector.VsrReceived         += this.OnRtpMediaConnector_VsrReceived;
            
            Logger.Info("Media connected!");
        }

        public void Disconnect()
        {
            Logger
                .Info()
                .Message("Disconnecting")
                .Write();
            
            // Unsubscribes the same three handlers Connect added, so the connectors stop calling
            // into this object. The media links built by Connect are not undone here.
            appMediaConnector.VideoVsrSent        -= this.OnAppMediaConnector_VideoVsrSent;
            appMediaConnector.PresentationVsrSent -= this.OnAppMediaConnector_PresentationVsrSent;
            rtpMediaConnector.VsrReceived         -= this.OnRtpMediaConnector_VsrReceived;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Logger
                    .Info()
                    .Message("Disposing")
                    .Write();
                
                // This object disposes both connectors, RTP first and then app, and only on the
                // disposing path.
                rtpMediaConnector.Dispose();
                appMediaConnector.Dispose();
            }
        }

        private void OnAppMediaConnector_VideoVsrSent(IImmutableList<VsrEntry> vsrEntries)
        {
            // Forwards the app's video VSR entries unchanged, with both leading arguments fixed at
            // 0.
            rtpMediaConnector.SendVideoVsr(0, 0, vsrEntries);
        }

        private void OnAppMediaConnector_PresentationVsrSent(IImmutableList<VsrEntry> vsrEntries)
        {
            rtpMediaConnector.SendPresentationVsr(vsrEntries);
        }

        private void OnRtpMediaConnector_VsrReceived(object sender, VsrReceivedEventArgs e)
        {
            // Passes the received event arguments to the app side unchanged, and the sender is not
            // used.
            appMediaConnector.OnVsrReceived(e);
        }
    }
}

/*
 * Drives the generic call stack end to end with in-memory legs. The router creates a call from a
 * Caller leg and an Info, a registered protocol handler supplies the Callee leg, and PlaceCall
 * runs the offer and answer between them before media is set up through MediaCalls. Caller and
 * Callee record each callback in Log and report back through the connection object they are
 * handed, so tests can assert the order of steps and who was told to disconnect, with what reason.
 * The tests cover connecting, disconnecting from either leg or from the call, and rejection when
 * the callee leg cannot be created, placed or verified.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quabelix.Calling;
using Quabelix.Calling.Exceptions;
using Quabelix.Logging;
using CorrelationContext = Quabelix.Calling.CorrelationContext;
using Quabelix.Threading.Tasks;
using Xunit;

namespace Quabelix.Tests
{
    /// <summary>
    /// The generic call stack (009) as the gateway builds it: router, call factory, call and connector,
    /// with two legs that answer as the MCU and Teams legs do.
    /// </summary>
    public sealed class CallingTests
    {
        /// <summary>
        /// Each test gets fresh legs and a fresh media factory, because xUnit creates a new class
        /// instance per test.
        /// </summary>
        private readonly Caller caller = new Caller();
        private readonly Callee callee = new Callee();
        private readonly MediaCalls mediaCalls = new MediaCalls();
        private readonly ICallProtocolRequestRouter<Caller, Callee, Protocol, Info, string, string, int, int, string> router;

        public CallingTests()
        {
            var reactorFactory = new DefaultMiniReactorFactory(new DefaultSerializedActionQueueFactory());
            router = new DefaultCallProtocolRequestRouterFactory<string, string, int, int, string>()
                .CreateCallProtocolRequestRouter<Caller, Callee, Protocol, Info>(
                    new DefaultCallFactory<string, string, int, int, string>(reactorFactory),
                    new AnswerWithinOffer(),
                    mediaCalls,
                    NullLogger.Instance);
            // The source protocol gets a handler whose delegate throws, so creating an MCU leg is
            // never expected; each test registers its own Teams handler.
            router.RegisterCallProtocolHandler(Protocol.Mcu, new Handler(info => throw new NotSupportedException()));
        }

        [Fact]
        public async Task PlacedCallConnectsBothLegsAndTheirMedia()
        {
            await ConnectAsync();

            // Offer 4 from ConnectAsync halves to answer 2 in the default Callee.Place, which
            // passes the answer-within-offer check; each leg then sees its own media endpoint
            // built by MediaCalls, the caller rtp-endpoint and the callee app-endpoint.
            Assert.Equal(new[] { "answered 2", "media rtp-endpoint", "ready" }, caller.Log);
            Assert.Equal(new[] { "media app-endpoint", "ready" }, callee.Log);
            Assert.True(mediaCalls.Last!.Connected);
        }

        [Theory]
        [InlineData("caller", true)]
        [InlineData("callee", true)]
        [InlineData("call", false)]
        public async Task DisconnectReachesTheOtherLegAndEndsTheCall(string by, bool initiatedByLeg)
        {
            var call = await ConnectAsync();
            // Both events are subscribed before the disconnect starts, so neither raise can be
            // missed.
            var initiated = Raised(h => call.DisconnectInitiated += h);
            var ended = Raised(h => call.CallLegsDisconnected += h);
            var bye = new DisconnectReason<string>("bye");

            // A leg disconnects through its own connection and then reports itself fully
            // disconnected; the call case goes through call.Disconnect and leaves both legs to be
            // told.
            switch (by)
            {
                case "caller":
                    await caller.Connection!.DisconnectAsync(bye);
                    caller.Connection.NotifyFullyDisconnected();
                    break;
                case "callee":
                    await callee.Connection!.DisconnectAsync(bye);
                    callee.Connection.NotifyFullyDisconnected();
                    break;
                default:
                    call.Disconnect(bye);
                    break;
            }

            // Awaiting the end event first means initiated.IsCompleted is read after the whole
            // teardown; DisconnectInitiated is expected only when a leg started it.
            Assert.Equal("bye", (await ended.WithTimeout()).DisconnectReason.Message);
            Assert.Equal(initiatedByLeg, initiated.IsCompleted);
            Assert.True(mediaCalls.Last!.Disconnected);
            // The leg that started the disconnect is not told to disconnect again, while every
            // other leg logs disconnect bye.
            Assert.Equal(by != "caller", caller.Log.Contains("disconnect bye"));
            Assert.Equal(by != "callee", callee.Log.Contains("disconnect bye"));
        }

        [Theory]
        [InlineData("no meeting handler", "Invalid call request for unknown target protocol Teams")]
        [InlineData("leg not created", "Failed to create call leg: unknown meeting")]
        public async Task CallWithoutCalleeLegIsRejected(string failure, string reason)
        {
            // Without a Teams handler the router has nowhere to send the call; with the throwing
            // handler it finds one but leg creation fails, and the exception's message ends up in
            // the reason.
            if (failure == "leg not created")
            {
                router.RegisterCallProtocolHandler(Protocol.Teams, new Handler(info => throw new CreateCallLegException("unknown meeting")));
            }

            // CreateCallAsync throws in both cases, and the caller is also told through
            // CallRejected, as the log check below shows.
            await Assert.ThrowsAnyAsync<Exception>(() => router.CreateCallAsync(caller, new Info()));

            Assert.Equal(new[] { "rejected " + reason }, caller.Log);
        }

        [Theory]
        [InlineData("place call fails", "Failed to place call: meeting full", false)]
        [InlineData("answer beyond offer", "Offer-answer failed", true)]
        public async Task FailedCalleeLegRejectsTheCaller(string failure, string reason, bool calleeDisconnected)
        {
            // The cast gives the conditional operator a type for its lambdas. The failing case
            // throws PlaceCallException from the callee; the other answers offer + 1, so offer 4
            // gets answer 5, above the offer.
            callee.Place = failure == "place call fails"
                ? (Func<int, Task<(string, int)>>)(offer => Task.FromException<(string, int)>(new PlaceCallException("meeting full")))
                : offer => Task.FromResult(("app", offer + 1));
            router.RegisterCallProtocolHandler(Protocol.Teams, new Handler(info => Task.FromResult(callee)));
            var call = await router.CreateCallAsync(caller, new Info());
            // Subscribed before PlaceCall so the end of the call cannot be missed.
            var ended = Raised(h => call.CallLegsDisconnected += h);

            call.PlaceCall("rtp", 4);

            Assert.Equal(reason, (await ended.WithTimeout()).DisconnectReason.Message);
            Assert.Equal(new[] { "rejected " + reason }, caller.Log);
            // When placing itself fails the callee is sent no disconnect; when a placed call's
            // answer fails the check, it is.
            Assert.Equal(calleeDisconnected, callee.Log.Contains("disconnect " + reason));
            // Neither failure path creates a media call.
            Assert.Null(mediaCalls.Last);
        }

        /// <summary>
        /// Shared setup: registers the Teams handler, creates the call, places it with caller media
        /// config rtp and offer 4, then waits for the callee to report ready.
        /// </summary>
        private async Task<ICall<Caller, Callee, string, int, string>> ConnectAsync()
        {
            router.RegisterCallProtocolHandler(Protocol.Teams, new Handler(info => Task.FromResult(callee)));
            var call = await router.CreateCallAsync(caller, new Info());
            call.PlaceCall("rtp", 4);
            // PlaceCall returns no task, so completion is observed through the callee's Ready
            // signal.
            await callee.Ready.Task.WithTimeout();
            return call;
        }

        private static Task<DisconnectEventArgs<string>> Raised(Action<EventHandler<DisconnectEventArgs<string>>> subscribe)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
            // thread that raises the event; TrySetResult ignores any second raise.
            var raised = new TaskCompletionSource<DisconnectEventArgs<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => raised.TrySetResult(e));
            return raised.Task;
        }

        public enum Protocol
        {
            Mcu,
            Teams,
        }

        /// <summary>
        /// Fixed call data with source MCU and target Teams, so the router picks the Teams handler;
        /// each Info gets its own CorrelationContext.
        /// </summary>
        public sealed class Info : ICallInfo<Protocol>
        {
            public Protocol SourceProtocol => Protocol.Mcu;
            public string SourceAddress => "alice@mcu.example";
            public Protocol TargetProtocol => Protocol.Teams;
            public string TargetAddress => "123456789@tenant";
            public CorrelationContext CorrelationContext { get; } = new CorrelationContext();
        }

        /// <summary>
        /// Answers as the MCU leg does: reports its media configured at once, and acks once ready.
        /// </summary>
        public sealed class Caller : ICallerLeg<string, int, string>
        {
            public List<string> Log { get; } = new List<string>();
            public ICallerLegCallConnection<string>? Connection { get; private set; }

            /// <summary>
            /// The connection first arrives with the answer; the other callbacks use it and so rely
            /// on CallAnswered coming first.
            /// </summary>
            public void CallAnswered(ICallerLegCallConnection<string> callConnection, int callAnswer)
            {
                Connection = callConnection;
                Log.Add("answered " + callAnswer);
            }

            public void CallRejected(DisconnectReason<string> disconnectReason) => Log.Add("rejected " + disconnectReason.Message);

            public void ConfigureMediaEndpoint(string mediaEndpoint)
            {
                Log.Add("media " + mediaEndpoint);
                // Reports the media endpoint configured at once, with no real setup in between.
                Connection!.NotifyMediaEndpointConfigured();
            }

            public void MediaEndpointReadyToReceive()
            {
                Log.Add("ready");
                // Acknowledges the connected call as soon as its media is ready.
                Connection!.CallConnectedAck();
            }

            public void Disconnect(DisconnectReason<string> disconnectReason)
            {
                Log.Add("disconnect " + disconnectReason.Message);
                // Reports fully disconnected right away so the call can finish tearing down.
                Connection!.NotifyFullyDisconnected();
            }
        }

        /// <summary>
        /// Answers as the Teams leg does: places the call with <see cref="Place"/>.
        /// </summary>
        public sealed class Callee : ICalleeLeg<string, string, int, int, string>
        {
            public List<string> Log { get; } = new List<string>();
            public ICalleeLegCallConnection<string>? Connection { get; private set; }
            /// <summary>
            /// Replaceable per test; by default it answers with config app and half the offer, so
            /// offer 4 gives answer 2.
            /// </summary>
            public Func<int, Task<(string, int)>> Place { get; set; } = offer => Task.FromResult(("app", offer / 2));
            /// <summary>
            /// Completed when the callee's media is ready to receive; ConnectAsync awaits it.
            /// </summary>
            public TaskCompletionSource<bool> Ready { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public async Task<(string Config, int Answer)> PlaceCallAsync(ICalleeLegCallConnection<string> callConnection, int callOffer)
            {
                // Stored before Place runs, so Disconnect can use it even when the answer is
                // refused afterwards.
                Connection = callConnection;
                return await Place(callOffer);
            }

            public void ConfigureMediaEndpoint(string mediaEndpoint)
            {
                Log.Add("media " + mediaEndpoint);
                Connection!.NotifyMediaEndpointConfigured();
            }

            public void MediaEndpointReadyToReceive()
            {
                Log.Add("ready");
                // TrySetResult so a second ready callback does not throw.
                Ready.TrySetResult(true);
            }

            public void Disconnect(DisconnectReason<string> disconnectReason)
            {
                Log.Add("disconnect " + disconnectReason.Message);
                Connection!.NotifyFullyDisconnected();
            }
        }

        private sealed class Handler : ICallProtocolHandler<Callee, Protocol, Info>
        {
            private readonly Func<Info, Task<Callee>> create;

            public Handler(Func<Info, Task<Callee>> create) => this.create = create;

            /// <summary>
            /// Every target address is reported as found, so lookup never stops a call here.
            /// </summary>
            public Task<bool> LookupCallTargetAddressAsync(Protocol targetProtocol, string targetAddress) => Task.FromResult(true);

            public Task<Callee> CreateCallLegForTargetAddressAsync(Info callInfo) => create(callInfo);
        }

        private sealed class AnswerWithinOffer : ICallOfferAnswerConstraints<int, int>
        {
            /// <summary>
            /// The answer must not exceed the offer: 2 against 4 passes, 5 against 4 fails.
            /// </summary>
            public bool VerifyAnswer(int callOffer, int callAnswer) => callAnswer <= callOffer;
        }

        private sealed class MediaCalls : IMediaCallFactory<string, string, int>
        {
            /// <summary>
            /// Stays null until a media call is made; the failure tests rely on that.
            /// </summary>
            public MediaCall? Last { get; private set; }

            /// <summary>
            /// Endpoint names are the configs with -endpoint appended, so rtp becomes rtp-endpoint;
            /// the media call config is not used.
            /// </summary>
            public IMediaCall<string> CreateMediaCall(string callerMediaEndpointConfig, string calleeMediaEndpointConfig, int mediaCallConfig) =>
                Last = new MediaCall(callerMediaEndpointConfig + "-endpoint", calleeMediaEndpointConfig + "-endpoint");
        }

        private sealed class MediaCall : IMediaCall<string>
        {
            public MediaCall(string caller, string callee)
            {
                CallerMediaEndpoint = caller;
                CalleeMediaEndpoint = callee;
            }

            public string CallerMediaEndpoint { get; }
            public string CalleeMediaEndpoint { get; }
            /// <summary>
            /// Flags set by Connect and Disconnect and read by the tests; Dispose has nothing to
            /// release.
            /// </summary>
            public bool Connected { get; private set; }
            public bool Disconnected { get; private set; }

            public void Connect() => Connected = true;

            public void Disconnect() => Disconnected = true;

            public void Dispose()
            {
            }
        }
    }
}

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using McuStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quabelix.Logging;
using Quabelix.McuApi;
using Quabelix.McuApi.Protocol;
using Quabelix.Stubs.LoopbackHttp;
using Quabelix.Threading.Tasks;
using Xunit;

namespace Quabelix.Tests
{
    /// <summary>
    /// The MCU API library (031) against the MCU stand-in: the handler as the gateway's controllers
    /// call it, and the calls it hands out as the MCU leg drives them.
    /// </summary>
    public sealed class McuApiTests : IClassFixture<McuApiTests.Mcu>
    {
        /// <summary>
        /// Tenant id used for every offered call; Resolve and IncomingCallData are checked against
        /// it.
        /// </summary>
        private const string Tenant = "4a7b0c1d-0000-4000-8000-00000000beef";

        private readonly McuServer mcu;
        private readonly IMcuApiHandler handler;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own handler, reactor
        /// and queue factories, while fixture.Server is the one McuServer shared by the class.
        /// </summary>
        public McuApiTests(Mcu fixture)
        {
            mcu = fixture.Server;
            var reactorFactory = new DefaultMiniReactorFactory(new DefaultSerializedActionQueueFactory());
            // The last argument supplies the HttpClientHandler. Its validation callback accepts
            // the server certificate only when its thumbprint equals the fixture server's,
            // whatever chain errors are reported.
            handler = new McuApiHandlerFactory(reactorFactory, NullLoggerFactory.Instance).Create(
                "127.0.0.1",
                9443,
                () => new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => cert.Thumbprint == mcu.Certificate.Thumbprint,
                });
        }

        [Fact]
        public async Task CallAcceptedAckedRosteredAndHungUp()
        {
            var (incoming, call) = await IncomingAsync("teams_conference");
            // Disconnected, Connected and RosterUpdated are all observed from before Accept, so
            // none can fire unseen.
            var connected = Raised<EventArgs>(h => call.Connected += h);
            var rosterUpdated = Raised<RosterUpdatedEventArgs>(h => call.RosterUpdated += h);
            var disconnected = Raised<McuCallDisconnectedEventArgs>(h => call.Disconnected += h);

            // Accepting makes the call send request_token with the incoming call's token. The body
            // carries LocalMedia's video port 50002 and SSRCs 7000 and 7100.
            call.Accept(LocalMedia());
            ReceivedRequest requestToken = mcu.WaitFor("request_token", call.CallId);
            Assert.Equal(incoming.Token, requestToken.Token);
            Assert.Equal(50002, (int)requestToken.Body!["media"]!["video"]!["port"]!);
            Assert.Equal(new uint[] { 7000, 7100 }, requestToken.Body["media"]!["video"]!["ssrcs"]!.ToObject<uint[]>());

            // The MCU's ack for this participant is what completes Connected.
            Assert.True(handler.Ack(Wire<AckData>(new JObject { ["participant_uuid"] = call.CallId })).Succeeded);
            await connected.WithTimeout();

            // Bob joins with video and Carol with audio. The server sees a roster request whose
            // first added entry has type video, and the call reports one tag per participant id,
            // different for each.
            call.SendRosterUpdate(new RosterUpdate(
                ImmutableList.Create(Participant("bob", CallType.Video), Participant("carol", CallType.Audio)),
                ImmutableList<RosterParticipant>.Empty,
                ImmutableList<RosterParticipant>.Empty));
            ReceivedRequest roster = mcu.WaitFor("roster", call.CallId);
            Assert.Equal("video", (string)roster.Body!["roster"]!["add"]![0]!["type"]!);
            var tags = (await rosterUpdated.WithTimeout()).ParticipantTags;
            Assert.Equal(new[] { "bob", "carol" }, tags.Keys.OrderBy(x => x));
            Assert.NotEqual(tags["bob"], tags["carol"]);

            await call.DisconnectAsync("Teams call ended").WithTimeout();
            Assert.Equal("Teams call ended", (await disconnected.WithTimeout()).DisconnectReason);
            // After request_token and roster, the participant's remaining requests are disconnect
            // then release_token, in that order.
            Assert.Equal(new[] { "disconnect", "release_token" },
                mcu.Requests.Where(r => r.ParticipantUuid == call.CallId).Select(r => r.Resource).Skip(2));
            // After hang-up the server holds no token for the participant and the handler no
            // longer knows the call, so a second ack fails.
            Assert.Null(mcu.FindParticipant(call.CallId)!.Token);
            Assert.False(handler.Ack(Wire<AckData>(new JObject { ["participant_uuid"] = call.CallId })).Succeeded);
        }

        [Fact]
        public async Task IncomingRequestBecomesIncomingCallAndIsAnsweredWithTheContact()
        {
            var received = Raised<IncomingCallEventArgs>(h => handler.IncomingCall += h);
            JObject body = mcu.NewCall("conf-p2p", "bob@teams.example", Tenant, "teams_user", "alice@mcu.example", "Alice");

            CallingResult<IncomingCallResult> result = await handler.IncomingCallAsync(Wire<IncomingCallData>(body));

            JObject answer = JObject.FromObject(result);
            Assert.True((bool)answer["succeeded"]!);
            Assert.Equal("127.0.0.1:9443", (string)answer["result"]!["contact"]!);
            IncomingCallEventArgs e = await received.WithTimeout();
            // The call's id is the request's participant_uuid; media, device type and tenant are
            // read back from the body NewCall built.
            Assert.Equal((string)body["participant_uuid"]!, e.Call.CallId);
            Assert.Equal("teams_user", e.IncomingCallData.CalledDeviceType);
            Assert.True(e.IncomingCallData.Media.Video.Is1080pAllowed());
            Assert.Equal(3, e.IncomingCallData.Media.Video.Ssrcs.Count);
            Assert.Equal(Tenant, e.IncomingCallData.TenantId);
        }

        [Fact]
        public async Task RequestsForUnknownCallsFail()
        {
            // Ack and Events both look the call up by participant_uuid. No call named nobody was
            // offered, so each returns a failed result.
            var unknown = new JObject { ["participant_uuid"] = "nobody", ["events"] = new JArray() };

            Assert.False(handler.Ack(Wire<AckData>(unknown)).Succeeded);
            Assert.False(handler.Events(Wire<EventData>(unknown)).Succeeded);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public async Task ResolveAnswersWhatTheSubscriberFound(bool found, bool expected)
        {
            string? asked = null;
            // The subscriber sees the short key and tenant passed to ResolveAsync, and its boolean
            // becomes the answer. Found gives Succeeded with the key echoed in Result; not found
            // gives a failed result with Result null.
            handler.Resolve += (sender, e) =>
            {
                asked = e.VtcShortKey + "@" + e.TenantId;
                return Task.FromResult(found);
            };

            ResolveResult result = await handler.ResolveAsync(Tenant, "123456789");

            Assert.Equal("123456789@" + Tenant, asked);
            Assert.Equal(expected, result.Succeeded);
            Assert.Equal(expected ? "123456789" : null, result.Result);
        }

        /// <summary>
        /// A disconnect event always ends the call, while call_disconnected ends it only when its
        /// call_uuid is this call's id. When the call ends, the reason is the event type and the
        /// server no longer holds a token for the participant.
        /// </summary>
        [Theory]
        [InlineData("disconnect", true, true)]
        [InlineData("call_disconnected", true, true)]
        [InlineData("call_disconnected", false, false)]
        public async Task McuEventsDisconnectOnlyTheirOwnCall(string eventType, bool ownCall, bool disconnects)
        {
            var (_, call) = await IncomingAsync("teams_conference");
            var disconnected = Raised<McuCallDisconnectedEventArgs>(h => call.Disconnected += h);
            call.Accept(LocalMedia());
            mcu.WaitFor("request_token", call.CallId);
            // Only call_disconnected carries a payload; for disconnect it is null.
            var payload = eventType == "call_disconnected" ? new JObject { ["call_uuid"] = ownCall ? call.CallId : "another" } : null;

            Assert.True(handler.Events(Wire<EventData>(mcu.NewEvents(call.CallId, eventType, payload))).Succeeded);

            if (disconnects)
            {
                Assert.Equal(eventType, (await disconnected.WithTimeout()).DisconnectReason);
                Assert.Null(mcu.FindParticipant(call.CallId)!.Token);
            }
            else
            {
                // A recording update that still reaches the server shows the call goes on after a
                // call_disconnected for another call. By then Disconnected has not fired and the
                // token is still held.
                call.SendRecordingStateUpdate(true);
                mcu.WaitFor("recording", call.CallId);
                Assert.False(disconnected.IsCompleted);
                Assert.NotNull(mcu.FindParticipant(call.CallId)!.Token);
            }
        }

        [Fact]
        public async Task CallRejectedBeforeAcceptOnlyReleasesTheToken()
        {
            var (incoming, call) = await IncomingAsync("teams_conference");
            var disconnected = Raised<McuCallDisconnectedEventArgs>(h => call.Disconnected += h);

            await call.DisconnectAsync("Failed to create call leg: unknown meeting").WithTimeout();

            Assert.Equal("Failed to create call leg: unknown meeting", (await disconnected.WithTimeout()).DisconnectReason);
            // Disconnecting before Accept sends one request for this participant, release_token
            // with the incoming token, and nothing else.
            ReceivedRequest release = Assert.Single(mcu.Requests, r => r.ParticipantUuid == call.CallId);
            Assert.Equal("release_token", release.Resource);
            Assert.Equal(incoming.Token, release.Token);
        }

        [Fact]
        public async Task RefusedTokenRequestDisconnectsTheCall()
        {
            JObject body = mcu.NewCall("conf-bad", "123456789", Tenant, "teams_conference", "alice@mcu.example", "Alice");
            // Swapping in a token the server did not issue makes it answer the later request_token
            // with 403.
            body["token"] = "not-a-token-the-mcu-gave";
            var received = Raised<IncomingCallEventArgs>(h => handler.IncomingCall += h);
            await handler.IncomingCallAsync(Wire<IncomingCallData>(body));
            IMcuCall call = (await received.WithTimeout()).Call;
            var disconnected = Raised<McuCallDisconnectedEventArgs>(h => call.Disconnected += h);

            call.Accept(LocalMedia());

            // A refused token request disconnects the call with no reason.
            Assert.Null((await disconnected.WithTimeout()).DisconnectReason);
            ReceivedRequest refused = Assert.Single(mcu.Requests, r => r.Token == "not-a-token-the-mcu-gave");
            Assert.Equal(("request_token", 403), (refused.Resource, refused.Status));
        }

        /// <summary>
        /// Offers a conf1 call for the given device type and returns the parsed request with the
        /// IMcuCall that IncomingCall hands out. Each use adds another IncomingCall subscriber to
        /// this test's handler.
        /// </summary>
        private async Task<(IncomingCallData Incoming, IMcuCall Call)> IncomingAsync(string calledDeviceType)
        {
            var received = Raised<IncomingCallEventArgs>(h => handler.IncomingCall += h);
            var incoming = Wire<IncomingCallData>(mcu.NewCall("conf1", "123456789", Tenant, calledDeviceType, "alice@mcu.example", "Alice"));
            Assert.True((await handler.IncomingCallAsync(incoming)).Succeeded);
            return (incoming, (await received.WithTimeout()).Call);
        }

        /// <summary>
        /// Audio, video and presentation on local ports 50000, 50002 and 50004, with two video
        /// SSRCs and one presentation SSRC; the token request is checked against these.
        /// </summary>
        private static MediaData LocalMedia() => new MediaData(
            new AudioData("127.0.0.1", 50000, "AEAD_AES_256_GCM inline:a"),
            new VideoData("127.0.0.1", 50002, "AEAD_AES_256_GCM inline:v", ImmutableList.Create<uint>(7000, 7100)),
            new PresentationData("127.0.0.1", 50004, "AEAD_AES_256_GCM inline:p", 7200));

        /// <summary>
        /// The id doubles as display name and as the local part of a teams.example address.
        /// </summary>
        private static RosterParticipant Participant(string id, CallType type) =>
            new RosterParticipant(id, id + "@teams.example", id, type, false, false);

        /// <summary>
        /// A request body read as the gateway's Web API reads it.
        /// </summary>
        private static T Wire<T>(JObject json) => JsonConvert.DeserializeObject<T>(json.ToString());

        /// <summary>
        /// Returns a task completed by the first raise after subscribe attaches the handler;
        /// TrySetResult ignores later raises. Continuations run asynchronously, so test code
        /// resumed by the event does not run inside the code that raised it.
        /// </summary>
        private static Task<T> Raised<T>(Action<EventHandler<T>> subscribe)
        {
            var raised = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => raised.TrySetResult(e));
            return raised.Task;
        }

        public sealed class Mcu : IDisposable
        {
            /// <summary>
            /// A fresh directory under the temp path for each fixture instance holds the
            /// certificate files. Dispose deletes it, with everything in it, after the server is
            /// disposed.
            /// </summary>
            private readonly string certDir = Path.Combine(Path.GetTempPath(), "mcu-stand-in-" + Guid.NewGuid().ToString("N"));

            public Mcu()
            {
                Server = new McuServer(SelfSignedCertificate.Create(certDir));
            }

            public McuServer Server { get; }

            public void Dispose()
            {
                Server.Dispose();
                Directory.Delete(certDir, true);
            }
        }
    }

    /// <summary>
    /// Ten-second cap for a wait: a TimeoutException is thrown if the task is not done by then,
    /// otherwise the task is awaited so its result or exception comes through.
    /// </summary>
    internal static class TaskTimeoutExtensions
    {
        public static async Task<T> WithTimeout<T>(this Task<T> task)
        {
            // Waits through the untyped overload, then awaits again to take the result, which is
            // already available.
            await WithTimeout((Task)task).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }

        public static async Task WithTimeout(this Task task)
        {
            if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != task)
            {
                throw new TimeoutException();
            }

            await task.ConfigureAwait(false);
        }
    }
}

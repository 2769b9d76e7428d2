using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using Newtonsoft.Json.Linq;
using Quabelix.Calling;
using Quabelix.Calling.Exceptions;
using Quabelix.CrashReport;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.TeamsBot;
using Quabelix.Logging;
using Quabelix.PmxSharp;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.TeamsSDK.Media;
using Quabelix.Threading.Tasks;
using Quabelix.Util.Mem;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.AspNetCore.CastleWindsor;
using Xunit;

namespace Quabelix.Tests
{
    /// <summary>
    /// The gateway's Teams side (029 TeamsBot): its platform service, call legs and callback endpoint,
    /// joined in a container as the gateway joins them, against the Teams and sign-in stand-ins.
    /// </summary>
    [Collection(StandIns.TeamsCollection)]
    public class GatewayTeamsTests
    {
        /// <summary>
        /// One app id per test run. It serves as the bot's credential and as the audience of the
        /// signed notification.
        /// </summary>
        private static readonly Guid AppId = Guid.NewGuid();

        [Fact]
        public async Task MeetingCallJoinsAndReportsRosterWithoutTheBot()
        {
            // The pmx root and the app participant give the leg a media endpoint to configure.
            using (var gateway = new Gateway())
            using (var pmxRoot = new PmxRootFactory().Create())
            using (var app = new AppMediaParticipant(pmxRoot, new NativeMemoryPoolFactory().Create(), 1, 1, 1, false))
            {
                var call = await gateway.CallAsync(CallProtocol.TeamsMeeting, "1001@tenant-1", trusted: true);
                // The answer must name PmxApp with 2 video send, 9 video receive and 1
                // presentation send stream, for the offer that CallAsync makes.
                Assert.Equal((MediaProtocol.PmxApp, 2, 9, 1), (call.Answer.Config, call.Answer.Answer.NumVideoSendStreams, call.Answer.Answer.NumVideoRecvStreams, call.Answer.Answer.NumPresentationSendStreams));

                call.Leg.ConfigureMediaEndpoint(app);
                // Next waits up to 10 s, so the notice may arrive from another thread.
                Assert.Equal("media endpoint configured", call.Next());
                call.Leg.MediaEndpointReadyToReceive();

                // Once the endpoint is ready to receive, the leg reports the lobby state and then
                // the roster. The roster lists the meeting's two participants, and the guest is
                // shown by its id.
                Assert.Equal("lobby False", call.Next());
                Assert.Equal("roster +Ada Lovelace(ada@contoso.test) +Visitor(guest:p-guest)", call.Next());

                // The MCU side hangs up: the Teams call is deleted, and ends.
                ((ICalleeLeg)call.Leg).Disconnect(new DisconnectReason<DisconnectInfo>("MCU hung up"));
                Assert.Equal("disconnect MCU hung up", call.Next());
                Assert.Equal("fully disconnected", call.Next());
            }
        }

        [Fact]
        public async Task CallToUserMailReachesPeerToPeerLeg()
        {
            // Declared outside the using, so its events can still be read after the gateway has
            // been disposed.
            Call call;
            using (var gateway = new Gateway())
            {
                call = await gateway.CallAsync(CallProtocol.TeamsPeerToPeerCall, "alan@contoso.test@tenant-1", trusted: true);
                Assert.IsType<TeamsPeerToPeerCallLeg>(call.Leg);
                // The Call constructor only accepts an ITeamsMeetingCallLeg, and the cast in
                // CallAsync succeeded, so the peer-to-peer leg implements that interface too.
                Assert.Equal(1, call.Answer.Answer.NumVideoRecvStreams);
            }

            // Stopping the gateway hangs up its calls and waits until Teams has ended them.
            Assert.Equal("disconnect Process is shutting down", call.Next());
            Assert.Equal("fully disconnected", call.Next());
        }

        [Fact]
        public async Task TeamsChangesDuringMeetingCallAreReported()
        {
            using (var gateway = new Gateway())
            {
                // The second meeting is put in the lobby before the call, so the first event is
                // "lobby True".
                gateway.ChangeDirectory(directory => directory["meetings"][1]["lobby"] = true);
                var call = await gateway.CallAsync(CallProtocol.TeamsMeeting, "1002@tenant-1", trusted: false);
                Assert.Equal("lobby True", call.Next());

                gateway.ChangeDirectory(directory => directory["meetings"][1]["lobby"] = false);
                // These two events may arrive in either order, so they are sorted before the
                // comparison.
                Assert.Equal(new[] { "lobby False", "roster +Ada Lovelace(ada@contoso.test)" }, new[] { call.Next(), call.Next() }.OrderBy(e => e));

                gateway.ChangeDirectory(directory => ((JArray)directory["meetings"][1]["participants"]).Add(JObject.Parse("{ id: 'p-alan', user: 'u-alan' }")));
                Assert.Equal("roster +Alan Turing(alan@contoso.test)", call.Next());

                gateway.ChangeDirectory(directory => directory["meetings"][1]["recording"] = true);
                Assert.Equal("recording True", call.Next());

                // Removes the participant added above. The roster reports the removal by id alone.
                gateway.ChangeDirectory(directory => ((JArray)directory["meetings"][1]["participants"]).RemoveAt(1));
                Assert.Equal("roster -p-alan", call.Next());

                gateway.ChangeDirectory(directory => ((JArray)directory["meetings"]).RemoveAt(1));
                // Removing the meeting ends the call. The termination code from the disconnect
                // info (410) appears in parentheses.
                Assert.Equal("disconnect Teams call disconnected: The meeting was removed. (410)", call.Next());
                Assert.Equal("fully disconnected", call.Next());
            }
        }

        /// <summary>
        /// True for a known meeting and a known user. False for an unknown meeting number, an
        /// address not of the number@tenant form, and an unknown user.
        /// </summary>
        [Theory]
        [InlineData(CallProtocol.TeamsMeeting, "1001@tenant-1", true)]
        [InlineData(CallProtocol.TeamsMeeting, "4711@tenant-1", false)]
        [InlineData(CallProtocol.TeamsMeeting, "meeting-1001", false)]
        [InlineData(CallProtocol.TeamsPeerToPeerCall, "ada@contoso.test@tenant-1", true)]
        [InlineData(CallProtocol.TeamsPeerToPeerCall, "nobody@contoso.test@tenant-1", false)]
        public async Task LookupAnswersWhetherTargetExists(CallProtocol protocol, string address, bool expected)
        {
            using (var gateway = new Gateway())
            {
                Assert.Equal(expected, await gateway.Service.LookupCallTargetAddressAsync(protocol, address));
            }
        }

        [Theory]
        [InlineData("4711@tenant-1")]
        [InlineData("meeting-1001")]
        public async Task NoLegIsCreatedForMeetingThatIsNotFound(string address)
        {
            using (var gateway = new Gateway())
            {
                // Creating the leg must fail for these addresses. A lookup alone would only answer
                // false for them.
                await Assert.ThrowsAsync<CreateCallLegException>(() => gateway.Service.CreateCallLegForTargetAddressAsync(
                    new CallInfo(CallProtocol.QuabelixInfinityGatewayCall, "room@example", "Room 1", true, CallProtocol.TeamsMeeting, address)));
            }
        }

        [Theory]
        [InlineData(true, HttpStatusCode.Accepted)]
        [InlineData(false, HttpStatusCode.Unauthorized)]
        public async Task CallbackEndpointAcceptsOnlyNotificationsSignedBySignIn(bool signed, HttpStatusCode expected)
        {
            // The client takes the endpoint's certificate (the gateway's, from the LocalMachine store) by its thumbprint.
            using (var gateway = new Gateway())
            using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => cert.Thumbprint == StandIns.ServerCertificateThumbprint }))
            {
                // A notification with an empty list. Only the presence of a valid token decides
                // the status.
                var notification = new HttpRequestMessage(HttpMethod.Post, gateway.CallbackUrl) { Content = new StringContent("{\"value\":[]}") };
                if (signed)
                {
                    // The calling platform signs its notifications with tokens for the bot's app id.
                    var platform = new DefaultAuthenticationProviderFactory(NullLoggerFactory.Instance)
                        .Create(new AppAuthenticationConfig(Guid.NewGuid(), Quabelix.Util.SecureStringUtil.DangerousSecureStringFromString("platform-secret"), AppId.ToString()));
                    await platform.AuthenticateOutboundRequestAsync(notification, "tenant-1");
                }

                HttpResponseMessage response = await client.SendAsync(notification);

                Assert.Equal(expected, response.StatusCode);
            }
        }

        /// <summary>
        /// The Teams side of the gateway in a container, registered as the gateway registers it, with
        /// the Teams media platform (stand-in) and the gateway's server certificate (stubs/certificate); started
        /// on a free port and stopped again on dispose. Directory changes are undone on dispose.
        /// </summary>
        private sealed class Gateway : IDisposable
        {
            private readonly WindsorContainer container = new WindsorContainer();
            private readonly MediaPlatform mediaPlatform;
            /// <summary>
            /// A deep clone, so edits never touch StandIns.TeamsDirectory, which Dispose writes
            /// back to undo them.
            /// </summary>
            private readonly JObject directory = (JObject)StandIns.TeamsDirectory.DeepClone();

            public Gateway()
            {
                StandIns.Start();
                // The port comes from binding port 0 and releasing it again, and then serves for
                // both the callback URL and the listener.
                int port = FreePort();
                CallbackUrl = new Uri("https://127.0.0.1:" + port + "/api/calling");
                mediaPlatform = new MediaPlatform(new MediaPlatformConfig(AppId, "media.localhost", "00", 8445, 8445, IPAddress.Loopback, 49000, 49100), null, new SkypeBotMediaPlatform());

                // With this resolver, a component can take arrays or lists of all registrations of
                // a service. The true argument allows those collections to be empty.
                container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel, true));
                container.AddFacility<TypedFactoryFacility>();
                container.AddFacility<AspNetCoreFacility>();
                container.Register(
                    Component.For<ILogger>().Instance(NullLogger.Instance),
                    Component.For<ILoggerFactory>().Instance(NullLoggerFactory.Instance),
                    Component.For<IGatewayCallControl>().Instance(new CallControl()),
                    Component.For<GraphCallingPlatformServiceConfig>().Instance(new GraphCallingPlatformServiceConfig(
                        "127.0.0.1", port, IPAddress.Loopback, port, StandIns.ServerCertificateThumbprint, new Uri("https://127.0.0.1/v1.0/"), "https://graph.microsoft.com", "Gateway",
                        new MsaAppCredential(AppId, Quabelix.Util.SecureStringUtil.DangerousSecureStringFromString("bot-secret")))),
                    Component.For<TeamsMeetingCallLegConfig>().Instance(new TeamsMeetingCallLegConfig(ImmutableList<Guid>.Empty, ImmutableList<Guid>.Empty, ImmutableList<Guid>.Empty)),
                    Component.For<IMediaPlatform>().Instance(mediaPlatform),
                    Component.For<IExceptionDumper>().Instance(new FileSystemExceptionDumper(Path.GetTempPath(), NullLogger.Instance)),
                    Component.For<IGraphClientFactory>().ImplementedBy<DefaultGraphClientFactory>(),
                    Component.For<IGraphCallClientFactory>().ImplementedBy<DefaultGraphCallClientFactory>(),
                    Component.For<IAuthenticationProviderFactory>().ImplementedBy<DefaultAuthenticationProviderFactory>(),
                    Component.For<ISerializedActionQueueFactory>().ImplementedBy<DefaultSerializedActionQueueFactory>(),
                    Component.For<IMiniReactorFactory>().ImplementedBy<DefaultMiniReactorFactory>(),
                    Component.For<IMiniReactor>().UsingFactoryMethod(kernel => kernel.Resolve<IMiniReactorFactory>().Create()).LifestyleTransient(),
                    Component.For(typeof(WebStartup<>)).ImplementedBy(typeof(WebStartup<>)).LifestyleTransient(),
                    Component.For<IWebServerHostFactory>().ImplementedBy<KestrelWebServerHostFactory>(),
                    Component.For<IWebServerFactory>().ImplementedBy<WebServerFactory>(),
                    Component.For<IX509StoreProvider>().ImplementedBy<DefaultX509StoreProvider>(),
                    Classes.From(typeof(GraphCallingPlatformService)).Pick().WithService.AllInterfaces().WithServiceSelf().LifestyleSingleton());
                // The two installers add the Teams bot and Teams media components on top of the
                // registrations above.
                container.Install(new Quabelix.Gateway.Signalling.TeamsBot.WindsorInstaller(), new Quabelix.Gateway.Media.Teams.WindsorInstaller());

                // If resolving or starting fails, the container and the media platform are
                // disposed here, because Dispose never runs for a constructor that throws. Wait
                // wraps the failure in an AggregateException.
                try
                {
                    Service = container.Resolve<GraphCallingPlatformService>();
                    Service.InitAsync().Wait();
                    Service.StartAsync().Wait();
                }
                catch
                {
                    container.Dispose();
                    mediaPlatform.Dispose();
                    throw;
                }
            }

            public GraphCallingPlatformService Service { get; }

            public Uri CallbackUrl { get; }

            public async Task<Call> CallAsync(CallProtocol protocol, string address, bool trusted)
            {
                // The cast throws if the created leg does not implement ITeamsMeetingCallLeg.
                var leg = (ITeamsMeetingCallLeg)await Service.CreateCallLegForTargetAddressAsync(
                    new CallInfo(CallProtocol.QuabelixInfinityGatewayCall, "room@example", "Room 1", trusted, protocol, address));
                var call = new Call(leg);
                // Answer is set only after PlaceCallAsync returns. Events raised before that are
                // not lost, because they are already queued by the handlers attached in the Call
                // constructor.
                call.Answer = await leg.PlaceCallAsync(call, new MediaOffer(2, 12, 1, false, false));
                return call;
            }

            public void ChangeDirectory(Action<JObject> change)
            {
                change(directory);
                StandIns.WriteTeamsDirectory(directory);
            }

            public void Dispose()
            {
                // Stopping the service hangs up its remaining calls first. The container and the
                // platform are disposed next, and finally the original directory is written back.
                Service.StopAsync().Wait();
                container.Dispose();
                mediaPlatform.Dispose();
                StandIns.WriteTeamsDirectory(StandIns.TeamsDirectory);
            }

            private static int FreePort()
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }
        }

        /// <summary>The caller side of one Teams leg, as 009's call connector is: it notes what the leg reports.</summary>
        private sealed class Call : ICalleeLegCallConnection<DisconnectInfo>
        {
            /// <summary>
            /// Thread-safe. The leg raises its events on its own threads, while the test takes them
            /// from the test thread.
            /// </summary>
            private readonly BlockingCollection<string> events = new BlockingCollection<string>();

            public Call(ITeamsMeetingCallLeg leg)
            {
                Leg = leg;
                // An update becomes "roster" followed by " +Name(identity)" for each added
                // participant, " ~Name" for each updated one and " -id" for each removed one. An
                // update with no changes gives just "roster".
                leg.RosterUpdated += (sender, e) => events.Add("roster" +
                    string.Concat(e.AddedParticipants.Select(p => " +" + p.DisplayName + "(" + p.Identity + ")")) +
                    string.Concat(e.UpdatedParticipants.Select(p => " ~" + p.DisplayName)) +
                    string.Concat(e.RemovedParticipants.Select(id => " -" + id)));
                leg.RecordingStateUpdated += (sender, e) => events.Add("recording " + e.IsRecorded);
                leg.LobbyStateUpdated += (sender, e) => events.Add("lobby " + e.IsInLobby);
            }

            public ITeamsMeetingCallLeg Leg { get; }

            public (MediaProtocol Config, MediaAnswer Answer) Answer { get; set; }

            /// <summary>
            /// On a timeout it returns a marker string instead of throwing, so the failing
            /// assertion shows that nothing came.
            /// </summary>
            public string Next() => events.TryTake(out string next, TimeSpan.FromSeconds(10)) ? next : "nothing within 10 s";

            public void NotifyMediaEndpointConfigured() => events.Add("media endpoint configured");

            public Task DisconnectAsync(DisconnectReason<DisconnectInfo> disconnectReason)
            {
                // The termination code is appended only when the reason carries info.
                events.Add("disconnect " + disconnectReason.Message + (disconnectReason.Info == null ? string.Empty : " (" + disconnectReason.Info.TeamsCallTerminationCode + ")"));
                return Task.CompletedTask;
            }

            public void NotifyFullyDisconnected() => events.Add("fully disconnected");
        }

        /// <summary>Call control as far as the Teams side uses it: it takes the handler registrations.</summary>
        private sealed class CallControl : IGatewayCallControl
        {
            /// <summary>
            /// The registration is accepted and ignored.
            /// </summary>
            public void RegisterCallHandler(CallProtocol protocol, ICallProtocolHandler callProtocolHandler)
            {
            }

            /// <summary>
            /// The remaining members throw, so any use of them during a test fails it.
            /// </summary>
            public void RegisterCallFactoryForProtocolPair(Tuple<CallProtocol, CallProtocol> protocolPair, IGatewayCallFactory<ICallerLeg, ICalleeLeg> callFactory) => throw new NotSupportedException();

            public Task<bool> LookupCallTargetAsync(CallProtocol targetProtocol, string targetAddress) => throw new NotSupportedException();

            public Task PlaceCallAsync(ICallerLeg callerLeg, CallInfo callInfo, MediaProtocol callerMediaProtocol, MediaOffer mediaOffer) => throw new NotSupportedException();
        }
    }
}

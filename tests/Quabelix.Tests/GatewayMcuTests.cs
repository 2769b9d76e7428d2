/*
 * Runs the gateway's MCU side in-process and drives it over HTTPS from McuServer, checking call
 * setup, presentation events, hang-up in both directions, rejection of an unknown meeting, and the
 * resolve and avatar endpoints. One Gateway fixture is built for the whole class. It starts
 * McuServer, picks a free loopback port, registers config instances and installers in a Windsor
 * container, and starts all services. It then registers Teams as the TeamsMeeting handler and call
 * factory. Tests post MCU requests through Client and read what the gateway sent to McuServer
 * (WaitFor, Requests) and what reached each Leg's Log queue. Leg.Next and Until poll with timeouts
 * of about ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using McuStandIn;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Quabelix.AppServices;
using Quabelix.Calling;
using Quabelix.Calling.Exceptions;
using Quabelix.Events;
using Quabelix.Extensions.Hosting;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.Mcu;
using Quabelix.Gateway.Signalling.Mcu.AvatarPolicy;
using Quabelix.Logging.CastleWindsor;
using Quabelix.PmxSharp;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Stubs.LoopbackHttp;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;
using Quabelix.Threading.Tasks;
using Quabelix.Web.AspNetCore;
using Quabelix.Web.AspNetCore.CastleWindsor;
using Quabelix.Web.Util.Authentication;
using Xunit;
using CorrelationContext = Quabelix.Calling.CorrelationContext;
using IMediaCallFactory = Quabelix.Gateway.Signalling.Core.IMediaCallFactory;

namespace Quabelix.Tests
{
    /// <summary>
    /// The gateway's MCU side as the program joins it (its services started by the service manager,
    /// its Windsor installers, its HTTPS MCU API), driven by the MCU stand-in. The Teams leg is not in
    /// the build yet: <see cref="Teams"/> stands in for it as a call protocol handler.
    /// </summary>
    public sealed class GatewayMcuTests : IClassFixture<GatewayMcuTests.Gateway>
    {
        /// <summary>
        /// Joined with the meeting number as "1001@tenant-1", this forms the one target address
        /// that Teams accepts.
        /// </summary>
        private const string Tenant = "tenant-1";
        /// <summary>
        /// The fixture is shared by every test in the class, so the McuServer request history
        /// accumulates across tests. Assertions therefore filter it by participant uuid.
        /// </summary>
        private readonly Gateway gateway;
        private readonly McuServer mcu;

        public GatewayMcuTests(Gateway gateway)
        {
            this.gateway = gateway;
            mcu = gateway.Mcu;
        }

        [Fact]
        public async Task IncomingCallIsAnsweredWithContactThenAcceptedWithGatewayMediaAndConnectedByAck()
        {
            // Meeting number 1001 with Tenant gives "1001@tenant-1", which Teams recognises. The
            // participant uuid from this request keys every later request and event.
            JObject incoming = mcu.NewCall("conf-1001", "1001", Tenant, "teams_conference", "alice@mcu.example", "Alice");
            string uuid = (string)incoming["participant_uuid"]!;

            JObject answer = await gateway.Client.IncomingAsync(incoming);

            Assert.True((bool)answer["succeeded"]!, answer.ToString());
            // The contact is the gateway's loopback address with the port the fixture picked at
            // start-up.
            Assert.Equal("127.0.0.1:" + gateway.Port, (string)answer["result"]!["contact"]!);
            // Blocks up to ten seconds for the Leg that CreateCallLegForTargetAddressAsync queued
            // when the gateway created the callee leg.
            Leg leg = gateway.Teams.NextLeg();
            Assert.Equal(("1001@" + Tenant, "alice@mcu.example"), (leg.Info.TargetAddress, leg.Info.SourceAddress));
            // The gateway asks McuServer for a token for this participant. The media it offers in
            // that request is checked below.
            JToken media = mcu.WaitFor("request_token", uuid).Body!["media"]!;
            Assert.Equal(2, media["video"]!["ssrcs"]!.Count());
            // Each of the three media kinds must carry an AEAD_AES_256_GCM inline key line.
            Assert.All(new[] { "audio", "video", "presentation" }, m => Assert.StartsWith("AEAD_AES_256_GCM inline:", (string)media[m]!["crypto"]!));
            // "media" is logged only when ConfigureMediaEndpoint receives an IAppMediaEndpoint.
            // The empty log after it shows that "ready" is held back until the ack.
            Assert.Equal("media", leg.Next());
            Assert.Empty(leg.Log);

            // The ack completes setup on the MCU side, which lets the gateway call
            // MediaEndpointReadyToReceive.
            Assert.True((bool)(await gateway.Client.AckAsync(uuid))["succeeded"]!);

            Assert.Equal("ready", leg.Next());
            // Leg.Disconnect logs "disconnect " plus the reason message, so the expected string
            // means the reason message is "disconnect".
            await gateway.Client.EventsAsync(mcu.NewEvents(uuid, "disconnect"));
            Assert.Equal("disconnect disconnect", leg.Next());
        }

        /// <summary>
        /// Hang-up is tested from both ends. Only an MCU hang-up should reach Leg.Disconnect; a
        /// hang-up by the Teams leg should leave its log empty.
        /// </summary>
        [Theory]
        [InlineData("mcu", "disconnect disconnect")]
        [InlineData("teams", null)]
        public async Task PresentationEventsReachTheTeamsLegAndHangUpReleasesTheToken(string hungUpBy, string? teamsLegTold)
        {
            (string uuid, Leg leg) = await ConnectAsync();

            // GatewayCall forwards the MCU leg's PresentationStart and PresentationStop events to
            // the Leg log in the order they are raised.
            await gateway.Client.EventsAsync(mcu.NewEvents(uuid, "presentation_start"));
            await gateway.Client.EventsAsync(mcu.NewEvents(uuid, "presentation_stop"));
            Assert.Equal("presenter role requested", leg.Next());
            Assert.Equal("presenter role cancelled", leg.Next());

            if (hungUpBy == "mcu")
            {
                // The disconnect event is accepted, and the gateway then tears down the Teams leg
                // through Leg.Disconnect.
                Assert.True((bool)(await gateway.Client.EventsAsync(mcu.NewEvents(uuid, "disconnect")))["succeeded"]!);
            }
            else
            {
                // The leg ends the call through its own connection and then reports itself fully
                // disconnected, as Leg.Disconnect does for the other direction.
                await leg.Connection!.DisconnectAsync(new DisconnectReason<DisconnectInfo>("Teams call ended"));
                leg.Connection.NotifyFullyDisconnected();
            }

            // When nothing is expected, a one-second wait keeps the test short while still
            // catching a late Leg.Disconnect.
            Assert.Equal(teamsLegTold ?? "nothing", leg.Next(hungUpBy == "mcu" ? 10 : 1));
            mcu.WaitFor("release_token", uuid);
            // The exact sequence for this participant proves the token was requested once and
            // released once, after the disconnect request.
            Assert.Equal(new[] { "request_token", "disconnect", "release_token" }, mcu.Requests.Where(r => r.ParticipantUuid == uuid).Select(r => r.Resource));
            Assert.Null(mcu.FindParticipant(uuid)!.Token);
            // Calls are torn down asynchronously, so this polls until call control counts none.
            // xUnit runs the tests of one class one after another, so no other call is live.
            await Until(() => gateway.CallControlStatus.GetNumberOfCalls() == 0);
        }

        [Fact]
        public async Task CallForUnknownMeetingIsRejectedWithReleaseTokenAndLoggedNotFatal()
        {
            // Meeting 4711 is unknown, so Teams.CreateCallLegForTargetAddressAsync returns a task
            // faulted with CreateCallLegException.
            JObject incoming = mcu.NewCall("conf-4711", "4711", Tenant, "teams_conference", "alice@mcu.example", "Alice");
            string uuid = (string)incoming["participant_uuid"]!;

            // The incoming request still succeeds. The rejection happens afterwards, by releasing
            // the token.
            Assert.True((bool)(await gateway.Client.IncomingAsync(incoming))["succeeded"]!);

            mcu.WaitFor("release_token", uuid);
            // The only request for this uuid is release_token; no request_token precedes it.
            Assert.Equal(new[] { "release_token" }, mcu.Requests.Where(r => r.ParticipantUuid == uuid).Select(r => r.Resource));
            // The expected line follows the MemoryTarget layout of level, message and exception
            // message, separated by bars.
            await Until(() => gateway.Logged("Error|Failed to create callee leg|Unknown meeting 4711@" + Tenant));
            Assert.DoesNotContain(gateway.Logs.Logs.ToArray(), line => line.StartsWith("Fatal", StringComparison.Ordinal));
        }

        [Theory]
        [InlineData("1001", true, "1001")]
        [InlineData("4711", false, null)]
        public async Task ResolveAnswersThroughTheController(string vtcShortKey, bool succeeded, string? result)
        {
            (HttpStatusCode status, string contentType, byte[] body) = await gateway.GetAsync(
                "api/resolve/command/v1/resolve?tenantId=" + Tenant + "&vtcShortKey=" + vtcShortKey);

            // The media type is compared without parameters such as a charset by cutting at the
            // first semicolon.
            Assert.Equal((HttpStatusCode.OK, "application/json"), (status, contentType.Split(';')[0]));
            JObject answer = JObject.Parse(System.Text.Encoding.UTF8.GetString(body));
            Assert.Equal(succeeded, (bool)answer["succeeded"]!);
            // For 1001 the result is the key itself; for the unknown 4711 the result is null.
            Assert.Equal(result, (string?)answer["result"]);
        }

        [Theory]
        [InlineData("u-ada", true)]
        [InlineData("u-alan", false)]
        public async Task AvatarIsTheUsersPhotoOrGeneratedInitials(string user, bool hasPhoto)
        {
            (HttpStatusCode status, string contentType, byte[] body) = await gateway.GetAsync(
                "api/avatarpolicy/v1/avatar?alias=" + user + "&display=Alan%20Turing&uid=" + Guid.NewGuid() + "&tenant_id=" + Tenant + "&w=96&h=64");

            // GetResponseAsync throws on error statuses, so reaching this line already means the
            // request succeeded.
            Assert.Equal((HttpStatusCode.OK, "image/jpeg"), (status, contentType));
            if (hasPhoto)
            {
                // With a photo, the body must equal byte for byte the JPEG the fixture wrote to
                // AdaPhoto.
                Assert.Equal(File.ReadAllBytes(gateway.AdaPhoto), body);
                return;
            }

            // Without a photo, the generated image is decoded to check it is a JPEG of the
            // requested 96 by 64 size.
            using (var image = Image.FromStream(new MemoryStream(body)))
            {
                Assert.Equal((ImageFormat.Jpeg.Guid, new Size(96, 64)), (image.RawFormat.Guid, image.Size));
            }
        }

        /// <summary>
        /// Brings a call to the connected state and drains "media" and "ready", so a caller's later
        /// Leg.Next sees only events that come after setup.
        /// </summary>
        private async Task<(string Uuid, Leg Leg)> ConnectAsync()
        {
            JObject incoming = mcu.NewCall("conf-1001", "1001", Tenant, "teams_conference", "alice@mcu.example", "Alice");
            string uuid = (string)incoming["participant_uuid"]!;
            Assert.True((bool)(await gateway.Client.IncomingAsync(incoming))["succeeded"]!);
            Leg leg = gateway.Teams.NextLeg();
            mcu.WaitFor("request_token", uuid);
            await gateway.Client.AckAsync(uuid);
            Assert.Equal("media", leg.Next());
            Assert.Equal("ready", leg.Next());
            return (uuid, leg);
        }

        private static async Task Until(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, so about ten seconds. The final assert
            // evaluates once more, so a condition that turns true late still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// The Teams side while its leg is not in the build: meeting 1001 of tenant-1 exists; a leg
        /// answers with two video streams each way, and the gateway call hands the MCU leg's
        /// presentation events to it as the Teams gateway call does.
        /// </summary>
        public sealed class Teams : ICallProtocolHandler, IGatewayCallFactory<ICallerLeg, ICalleeLeg>
        {
            /// <summary>
            /// Hands each created leg from the gateway's thread to the waiting test thread, in
            /// creation order.
            /// </summary>
            private readonly BlockingCollection<Leg> legs = new BlockingCollection<Leg>();

            /// <summary>
            /// Throws after ten seconds rather than returning null, so a missing leg fails at this
            /// point.
            /// </summary>
            public Leg NextLeg() => legs.TryTake(out Leg leg, TimeSpan.FromSeconds(10)) ? leg : throw new TimeoutException("no Teams leg");

            /// <summary>
            /// Only "1001@tenant-1" is known. Any other address reports that no target exists.
            /// </summary>
            public Task<bool> LookupCallTargetAddressAsync(CallProtocol targetProtocol, string targetAddress) =>
                Task.FromResult(targetAddress == "1001@" + Tenant);

            public Task<ICalleeLeg> CreateCallLegForTargetAddressAsync(CallInfo callInfo)
            {
                if (callInfo.TargetAddress != "1001@" + Tenant)
                {
                    // Fails through a faulted task rather than a thrown exception, because the
                    // caller awaits the returned task.
                    return Task.FromException<ICalleeLeg>(new CreateCallLegException("Unknown meeting " + callInfo.TargetAddress));
                }

                var leg = new Leg(callInfo);
                legs.Add(leg);
                return Task.FromResult<ICalleeLeg>(leg);
            }

            /// <summary>
            /// Wraps each call the gateway creates for the QuabelixInfinityGatewayCall to
            /// TeamsMeeting protocol pair.
            /// </summary>
            public IGatewayCall<ICallerLeg, ICalleeLeg> Create(ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call, CorrelationContext correlationContext) =>
                new GatewayCall(call, correlationContext);

            /// <summary>
            /// Disposing the gateway call disposes the underlying call it wraps.
            /// </summary>
            public void Release(IGatewayCall<ICallerLeg, ICalleeLeg> gatewayCall) => gatewayCall.Dispose();
        }

        public sealed class Leg : ICalleeLeg
        {
            public Leg(CallInfo info) => Info = info;

            public CallInfo Info { get; }
            /// <summary>
            /// Every callback appends a short text here. Tests read the entries in order through
            /// Next.
            /// </summary>
            public BlockingCollection<string> Log { get; } = new BlockingCollection<string>();
            public ICalleeLegCallConnection<DisconnectInfo>? Connection { get; private set; }

            /// <summary>
            /// Returns the text "nothing" when the timeout expires, and tests compare against that
            /// text.
            /// </summary>
            public string Next(int seconds = 10) => Log.TryTake(out string next, TimeSpan.FromSeconds(seconds)) ? next : "nothing";

            public Task<(MediaProtocol Config, MediaAnswer Answer)> PlaceCallAsync(ICalleeLegCallConnection<DisconnectInfo> callConnection, MediaOffer callOffer)
            {
                // PlaceCallAsync must run before ConfigureMediaEndpoint and Disconnect, which both
                // use the stored connection.
                Connection = callConnection;
                // Answers over PmxApp and copies EnableStudioSound from the offer into the answer.
                return Task.FromResult((MediaProtocol.PmxApp, new MediaAnswer(2, 2, 1, callOffer.EnableStudioSound)));
            }

            public void ConfigureMediaEndpoint(IMediaEndpoint mediaEndpoint)
            {
                Log.Add(mediaEndpoint is IAppMediaEndpoint ? "media" : "media of another kind");
                // Reporting the endpoint as configured lets the gateway go on with setup.
                Connection!.NotifyMediaEndpointConfigured();
            }

            public void MediaEndpointReadyToReceive() => Log.Add("ready");

            public void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason)
            {
                Log.Add("disconnect " + disconnectReason.Message);
                // Reporting full disconnection ends this leg's part in the teardown.
                Connection!.NotifyFullyDisconnected();
            }
        }

        private sealed class GatewayCall : IGatewayCall<ICallerLeg, ICalleeLeg>
        {
            private readonly ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call;

            public GatewayCall(ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call, CorrelationContext correlationContext)
            {
                this.call = call;
                CorrelationContext = correlationContext;
                // The casts assume the caller leg is the MCU leg and the callee leg is a Leg. Any
                // other pairing throws InvalidCastException.
                var mcuLeg = (IMcuCallLeg)call.CallerLeg;
                var teamsLeg = (Leg)call.CalleeLeg;
                mcuLeg.PresentationStart += (sender, e) => teamsLeg.Log.Add("presenter role requested");
                mcuLeg.PresentationStop += (sender, e) => teamsLeg.Log.Add("presenter role cancelled");
                // Re-raises the call's CallLegsDisconnected as this gateway call's own
                // Disconnected, with this object as the sender.
                call.CallLegsDisconnected += (sender, e) => Disconnected?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler<EventArgs>? Disconnected;

            public CorrelationContext CorrelationContext { get; }

            public void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason) => call.Disconnect(disconnectReason);

            public void Dispose() => call.Dispose();
        }

        /// <summary>
        /// What <c>Signalling/WindsorInstaller</c> registers, less the Teams gateway call (not in the
        /// build yet), and the parts the gateway's own installer adds for this side.
        /// </summary>
        private sealed class SignallingInstaller : IWindsorInstaller
        {
            /// <summary>
            /// Most components are singletons. IMiniReactor is transient and built through
            /// IMiniReactorFactory on each resolve.
            /// </summary>
            public void Install(IWindsorContainer container, IConfigurationStore store)
            {
                // ICertificateValidatorFactory is registered with AsFactory, so
                // TypedFactoryFacility must already be added, as the fixture does before
                // installing.
                container.Register(
                    Component.For<IMediaCallFactory>().ImplementedBy<MediaCallFactory>().LifestyleSingleton(),
                    Component.For(typeof(ICallProtocolRequestRouterFactory<,,,,>)).ImplementedBy(typeof(DefaultCallProtocolRequestRouterFactory<,,,,>)).LifestyleSingleton(),
                    Component.For(typeof(ICallFactory<,,,,>)).ImplementedBy(typeof(DefaultCallFactory<,,,,>)).LifestyleSingleton(),
                    Component.For<ISerializedActionQueueFactory>().ImplementedBy<DefaultSerializedActionQueueFactory>().LifestyleSingleton(),
                    Component.For<IMiniReactorFactory>().ImplementedBy<DefaultMiniReactorFactory>().LifestyleSingleton(),
                    Component.For<IMiniReactor>().UsingFactoryMethod(kernel => kernel.Resolve<IMiniReactorFactory>().Create()).LifestyleTransient(),
                    Component.For<ICertificateValidatorFactory>().AsFactory(),
                    Component.For<ICertificateValidator>().ImplementedBy<CertificateValidator>().LifestyleTransient(),
                    Component.For<IX509ChainEngineFactory>().ImplementedBy<DefaultX509ChainEngineFactory>().LifestyleSingleton(),
                    Component.For<IX509StoreProvider>().ImplementedBy<DefaultX509StoreProvider>().LifestyleSingleton(),
                    Component.For(typeof(WebStartup<>)).ImplementedBy(typeof(WebStartup<>)).LifestyleSingleton(),
                    Component.For<IWebServerHostFactory>().ImplementedBy<KestrelWebServerHostFactory>().LifestyleSingleton(),
                    Component.For<IWebServerFactory>().ImplementedBy<WebServerFactory>().LifestyleSingleton(),
                    Component.For<IPmxRootFactory>().ImplementedBy<PmxRootFactory>().LifestyleSingleton(),
                    Component.For<IGraphClientFactory>().ImplementedBy<DefaultGraphClientFactory>().LifestyleSingleton(),
                    Component.For<IAuthenticationProviderFactory>().ImplementedBy<DefaultAuthenticationProviderFactory>().LifestyleSingleton());
            }
        }

        /// <summary>
        /// The gateway's MCU side, started once for the class on a free port with the stand-in server
        /// certificate (stubs/certificate), and the MCU stand-in.
        /// </summary>
        public sealed class Gateway : IDisposable
        {
            /// <summary>
            /// A unique temporary directory holds the generated certificate. Dispose deletes it.
            /// </summary>
            private readonly string certDir = Path.Combine(Path.GetTempPath(), "mcu-stand-in-" + Guid.NewGuid().ToString("N"));
            private readonly WindsorContainer container = new WindsorContainer();
            private readonly ServiceManager serviceManager;

            public Gateway()
            {
                // StandIns must be started before the McuConfig registration reads
                // StandIns.ServerCertificateThumbprint.
                StandIns.Start();
                AdaPhoto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ada.jpg");
                // Writes a small 8 by 8 JPEG to AdaPhoto; the avatar test compares served bytes
                // against this file.
                using (var photo = new Bitmap(8, 8))
                {
                    photo.Save(AdaPhoto, ImageFormat.Jpeg);
                }

                Mcu = new McuServer(SelfSignedCertificate.Create(certDir));
                // Binding to port 0 lets the OS pick a free port. The listener is stopped again so
                // the gateway can bind that port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                var logConfig = new LoggingConfiguration();
                // Routes every log level to the in-memory Logs target, which Logged and the tests
                // search.
                logConfig.AddRuleForAllLevels(Logs);

                serviceManager = new ServiceManager(container);
                // CollectionResolver lets components take arrays or lists of services. The true
                // argument allows such a collection to be empty.
                container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel, true));
                container.AddFacility<TypedFactoryFacility>();
                container.AddFacility<AspNetCoreFacility>();
                // McuConfig uses loopback and Port, so the gateway's HTTPS MCU API listens where
                // Client and GetAsync connect.
                container.Register(
                    Component.For<McuConfig>().Instance(new McuConfig(ImmutableList.Create("127.0.0.1"), false, false, false,
                        IPAddress.Loopback, IPAddress.Loopback, Port, StandIns.ServerCertificateThumbprint)),
                    Component.For<PmxMediaServiceConfig>().Instance(new PmxMediaServiceConfig(Path.GetTempPath(), "", IPAddress.Loopback, IPAddress.Loopback)),
                    Component.For<EventsFactoryConfig>().Instance(new EventsFactoryConfig(new SecureString(), "gw-1", "gw.test", 10, IPAddress.Loopback)),
                    Component.For<AvatarPolicyServiceConfig>().Instance(new AvatarPolicyServiceConfig(
                        new Uri("https://127.0.0.1/v1.0/"), "https://graph.microsoft.com", new MsaAppCredential(Guid.NewGuid(), Secret()))));
                // Logging is installed first, so the components the later installers register can
                // get loggers.
                container.Install(
                    new LoggingFacilityInstaller(new Quabelix.Logging.NLog.LoggerFactory(new LogFactory(logConfig))),
                    new ServiceWindsorInstaller(new[]
                    {
                        typeof(PmxMediaService), typeof(MediaProtocolPairRegistrationService), typeof(GatewayCallControl),
                        typeof(CallingService), typeof(AvatarPolicyService), typeof(McuAccessPointService), typeof(EventsManagerService),
                    }),
                    new SignallingInstaller(),
                    new Quabelix.Gateway.Signalling.Mcu.WindsorInstaller(),
                    new Quabelix.Gateway.Media.Pmx.WindsorInstaller(),
                    new Quabelix.Gateway.Signalling.Mcu.AvatarPolicy.WindsorInstaller(),
                    new Quabelix.Events.WindsorInstaller());
                // The constructor cannot be async, so it blocks until every service has started.
                serviceManager.InitAndStartAllServicesAsync().GetAwaiter().GetResult();

                // Teams is registered only after the services are running, both as the
                // TeamsMeeting call handler and as the factory for the MCU-to-Teams protocol pair.
                var callControl = container.Resolve<IGatewayCallControl>();
                callControl.RegisterCallHandler(CallProtocol.TeamsMeeting, Teams);
                callControl.RegisterCallFactoryForProtocolPair(Tuple.Create(CallProtocol.QuabelixInfinityGatewayCall, CallProtocol.TeamsMeeting), Teams);
                CallControlStatus = container.Resolve<IGatewayCallControlStatus>();
                // The client connects to the same port and uses McuServer's certificate.
                Client = new GatewayClient("https://127.0.0.1:" + Port + "/", Mcu.Certificate);
            }

            public McuServer Mcu { get; }
            public int Port { get; }
            public GatewayClient Client { get; }
            public Teams Teams { get; } = new Teams();
            public IGatewayCallControlStatus CallControlStatus { get; }
            /// <summary>
            /// Each entry is level, message and exception message separated by bars, the shape the
            /// tests pass to Logged.
            /// </summary>
            public MemoryTarget Logs { get; } = new MemoryTarget { Layout = "${level}|${message}|${exception:format=message}" };
            public string AdaPhoto { get; }

            /// <summary>
            /// Copies the logged lines before searching them, since services may log while a test
            /// polls.
            /// </summary>
            public bool Logged(string line) => Logs.Logs.ToArray().Contains(line);

            /// <summary>A GET as the MCU sends it: with its certificate as the client certificate.</summary>
            public async Task<(HttpStatusCode Status, string ContentType, byte[] Body)> GetAsync(string pathAndQuery)
            {
                var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + Port + "/" + pathAndQuery);
                // The MCU certificate is presented as the client certificate, as for requests from
                // the MCU.
                request.ClientCertificates.Add(Mcu.Certificate);
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var body = new MemoryStream())
                {
                    // The whole body is buffered before the response is disposed, so callers get a
                    // complete byte array.
                    await response.GetResponseStream().CopyToAsync(body);
                    return (response.StatusCode, response.ContentType, body.ToArray());
                }
            }

            public void Dispose()
            {
                // Services are stopped before the container that owns them is disposed. McuServer
                // and the certificate directory go last.
                serviceManager.StopAndDisposeAllServicesAsync().GetAwaiter().GetResult();
                container.Dispose();
                Mcu.Dispose();
                Directory.Delete(certDir, true);
            }

            private static SecureString Secret()
            {
                var secret = new SecureString();
                secret.AppendChar('s');
                secret.MakeReadOnly();
                return secret;
            }
        }
    }
}

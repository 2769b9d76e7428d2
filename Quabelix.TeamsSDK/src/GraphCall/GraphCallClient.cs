/*
 * Wraps one Graph communications client for calls with app-hosted media and also runs Graph
 * service requests for online meetings and users. Each Graph lookup builds a new service client
 * from the comms client's base URL and authentication provider, scoped to the tenant and scenario
 * id it is given. Meeting joins and peer-to-peer calls build a call resource with GraphCallFactory
 * and share one path that registers the caller's handler by call id and hands it DeleteCallAsync
 * as the way to hang up. The call collection's update event, handled by CallsOnUpdated, joins the
 * two halves. A removal completes any pending delete wait and drops the handler. DeleteCallAsync
 * falls back to a forced local removal after a service error, or after 30 seconds without that
 * event.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Graph.Communications.Client;
using Microsoft.Graph.Communications.Client.Authentication;
using Microsoft.Graph.Communications.Core.Serialization;
using Microsoft.Graph.Communications.Resources;
using Quabelix.Logging;
using Quabelix.Util;
using Quabelix.Util.WebApi.Logging;
using Call = Microsoft.Graph.Call;
using ChatInfo = Microsoft.Graph.ChatInfo;
using MeetingInfo = Microsoft.Graph.MeetingInfo;

namespace Quabelix.TeamsSDK.GraphCall
{
    public class GraphCallClient : ThreadSafeDisposable, IInternalGraphCallClient
    {
        private static readonly CommsSerializer Serializer = new CommsSerializer(true);

        /// <summary>
        /// Used by every Graph lookup below to build a new service client per request; it is not
        /// null-checked in the constructor.
        /// </summary>
        private readonly IGraphServiceClientFactory graphServiceClientFactory;
        private readonly GetCallCollectionDelegate getCallCollectionDelegate;
        private readonly TaskDelayDelegate taskDelayDelegate;

        /// <summary>
        /// One completion source per call id with a delete in progress. DeleteCallAsync adds it,
        /// and CallsOnUpdated completes it when the call is removed. The delete path removes it
        /// itself after a service error or a timeout, and whichever side removes it first is the
        /// one that acts.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> deleteCallTcss;

        /// <summary>
        /// Uses the real collection lookup and Task.Delay.
        /// </summary>
        public GraphCallClient(
            GraphCallClientConfig config,
            IRequestAuthenticationProvider authenticationProvider,
            ICommunicationsClientBuilderFactory commsClientBuilderFactory,
            IGraphServiceClientFactory graphServiceClientFactory,
            ILogger logger,
            ILoggerFactory loggerFactory)
            : this(
                config,
                authenticationProvider,
                commsClientBuilderFactory,
                graphServiceClientFactory,
                logger,
                loggerFactory,
                GetCallCollectionDefault,
                TaskDelayDefaultAsync)
        {
        }

        /// <summary>
        /// Lets callers inside the assembly substitute the call-collection lookup and the delay
        /// used by the 30-second delete wait.
        /// </summary>
        internal GraphCallClient(
            GraphCallClientConfig config,
            IRequestAuthenticationProvider authenticationProvider,
            ICommunicationsClientBuilderFactory commsClientBuilderFactory,
            IGraphServiceClientFactory graphServiceClientFactory,
            ILogger logger,
            ILoggerFactory loggerFactory,
            GetCallCollectionDelegate getCallCollectionDelegate,
            TaskDelayDelegate taskDelayDelegate)
        {
            // Only config and authenticationProvider are checked; factories and loggers are taken
            // as given.
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            if (authenticationProvider == null)
            {
                throw new ArgumentNullException(nameof(authenticationProvider));
            }

            this.graphServiceClientFactory = graphServiceClientFactory;
            Logger = logger;
            this.getCallCollectionDelegate = getCallCollectionDelegate;
            this.taskDelayDelegate = taskDelayDelegate;
            AppId = config.AppId;
            deleteCallTcss = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();

            // The logger name joins the runtime type name and the handler name, giving for example
            // "Quabelix.TeamsSDK.GraphCall.GraphCallClient.LoggingMessageHandler".
            var telemetryLogger = loggerFactory.Create(string.Join(".",
                GetType().FullName,
                nameof(LoggingMessageHandler)));

            // The second argument `true` makes the HttpClient dispose the logging handler and its
            // inner HttpClientHandler when it is itself disposed. The redactor is given the
            // auth-header finder.
            var httpClient = new HttpClient(
                new LoggingMessageHandler(
                    telemetryLogger,
                    new LoggingRedactor(
                        LoggingRedactor.FindAuthHeader))
                {
                    InnerHandler = new HttpClientHandler()
                },
                true);

            // The comms client is named from the config's app name and app id string. Callbacks go
            // to NotificationCallbackUrl, and calls are placed against PlaceCallEndpointUrl.
            var commsClientBuilder = commsClientBuilderFactory.Create(config.AppName, config.AppId.ToString());
            commsClientBuilder.SetAuthenticationProvider(authenticationProvider);
            commsClientBuilder.SetNotificationUrl(config.NotificationCallbackUrl);
            commsClientBuilder.SetServiceBaseUrl(config.PlaceCallEndpointUrl);
            commsClientBuilder.SetHttpClient(httpClient);
            Client = commsClientBuilder.Build();

            // Subscribed once; Dispose detaches from the collection obtained through the same
            // delegate.
            var callCollection = getCallCollectionDelegate(Client);
            callCollection.OnUpdated += CallsOnUpdated;

            // The builder goes back to its factory only after Build and the subscription, and
            // Client stays in use.
            commsClientBuilderFactory.Release(commsClientBuilder);
        }

        private ILogger Logger { get; } = NullLogger.Instance;

        /// <summary>
        /// Handlers of established calls by call id: set after AddAsync succeeds, removed on the
        /// call's removal event, cleared on Dispose.
        /// </summary>
        private ConcurrentDictionary<string, IGraphCallHandler> CallHandlers { get; } =
            new ConcurrentDictionary<string, IGraphCallHandler>();

        public Guid ClientId => Client.Id;

        public Guid AppId { get; }

        private ICommunicationsClient Client { get; }

        /// <summary>
        /// Looks up a meeting by its VTC id with an OData filter on VideoTeleconferenceId.
        /// FirstOrDefault yields null when nothing matches and the first entry when several do.
        /// </summary>
        public async Task<OnlineMeeting> GetOnlineMeetingAsync(
            Guid msScenarioId,
            string tenantId,
            string meetingId,
            CancellationToken cancellationToken = default)
        {
            // An empty scenario id is rejected before any request is made.
            if (msScenarioId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(msScenarioId));
            }

            var serviceClient = graphServiceClientFactory
                .CreateGraphServiceClient(Client.BaseUrl, tenantId, msScenarioId,
                    Client.AuthenticationProvider);

            // Single quotes are doubled as OData string literals require, so "ab'c" becomes
            // `VideoTeleconferenceId eq 'ab''c'`. A null meetingId leaves an empty literal, `eq
            // ''`.
            var meetingsCollectionResponse = await serviceClient.Communications.OnlineMeetings.Request()
                .Filter("VideoTeleconferenceId eq '" + meetingId?.Replace("'", "''") + "'")
                .GetAsync(cancellationToken)
                .ConfigureAwait(false);

            return meetingsCollectionResponse.FirstOrDefault();
        }

        public Task<ICall> JoinMeetingAsync(
            IGraphCallHandler callHandler,
            IMediaSession mediaSession,
            Guid msScenarioId,
            string tenantId,
            ChatInfo chatInfo,
            MeetingInfo meetingInfo,
            bool lobbyBypass,
            Identity callerGuestIdentity = null,
            CancellationToken cancellationToken = default)
        {
            // An empty scenario id is rejected before the call resource is built.
            if (msScenarioId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(msScenarioId));
            }

            var callFactory = new GraphCallFactory();
            // Lobby bypass and the optional guest identity go into the call resource itself; the
            // join then follows the same establishment path as a direct call.
            var callResource = callFactory.CreateMeetingCall(
                tenantId,
                chatInfo,
                meetingInfo,
                lobbyBypass,
                callerGuestIdentity);

            return EstablishCallWithAppHostedMediaAsync(
                callHandler,
                callResource,
                mediaSession,
                msScenarioId,
                cancellationToken);
        }

        public Task<ICall> MakeUserPeerToPeerCallAsync(
            IGraphCallHandler callHandler,
            IMediaSession mediaSession,
            Guid msScenarioId,
            string tenantId,
            string objectId,
            CancellationToken cancellationToken = default)
        {
            // An empty scenario id is rejected before the call resource is built.
            if (msScenarioId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(msScenarioId));
            }

            var callFactory = new GraphCallFactory();
            // The peer is the user with objectId in tenantId.
            var callResource = callFactory.CreateUserPeerToPeerCall(tenantId, objectId);

            return EstablishCallWithAppHostedMediaAsync(
                callHandler,
                callResource,
                mediaSession,
                msScenarioId,
                cancellationToken);
        }

        /// <summary>
        /// Posts the meeting to the tenant's online meetings and returns the object the service
        /// sent back.
        /// </summary>
        public async Task<OnlineMeeting> CreateMeetingAsync(
            Guid msScenarioId,
            string tenantId,
            OnlineMeeting onlineMeeting,
            CancellationToken cancellationToken = default)
        {
            var serviceClient = graphServiceClientFactory
                .CreateGraphServiceClient(Client.BaseUrl, tenantId, msScenarioId,
                    Client.AuthenticationProvider);

            var newlyCreatedOnlineMeeting = await serviceClient.Communications.OnlineMeetings.Request()
                .AddAsync(onlineMeeting, cancellationToken)
                .ConfigureAwait(false);

            return newlyCreatedOnlineMeeting;
        }

        public async Task<(string id, string displayName)> GetUserIdByEmailAsync(
            Guid msScenarioId,
            string tenantId,
            string email)
        {
            var serviceClient = graphServiceClientFactory
                .CreateGraphServiceClient(Client.BaseUrl, tenantId, msScenarioId,
                    Client.AuthenticationProvider);

            // The email is used as the key in the Users path. Service errors are not caught here,
            // so they reach the caller.
            var user = await serviceClient.Users[email].Request()
                .GetAsync()
                .ConfigureAwait(false);

            // Null-conditional access turns a null result into (null, null) rather than an
            // exception.
            return (user?.Id, user?.DisplayName);
        }

        public async Task<string> GetEmailByIdAsync(
            Guid msScenarioId,
            string tenantId,
            string id)
        {
            var serviceClient = graphServiceClientFactory
                .CreateGraphServiceClient(Client.BaseUrl, tenantId, msScenarioId,
                    Client.AuthenticationProvider);

            var user = await serviceClient.Users[id].Request()
                .GetAsync()
                .ConfigureAwait(false);

            // Returns the user's Mail property as the service sent it.
            return user.Mail;
        }

        /// <summary>
        /// Any ServiceException, such as the user having no photo, turns into a null return, while
        /// other exceptions propagate. The stream is returned undisposed, so the caller must
        /// dispose it.
        /// </summary>
        public async Task<Stream> GetAvatarStreamAsync(Guid msScenarioId, string tenantId, string id)
        {
            try
            {
                var serviceClient = graphServiceClientFactory
                    .CreateGraphServiceClient(Client.BaseUrl, tenantId, msScenarioId,
                        Client.AuthenticationProvider);

                var photoStream = await serviceClient.Users[id].Photo.Content.Request()
                    .GetAsync()
                    .ConfigureAwait(false);

                return photoStream;
            }
            catch (ServiceException)
            {
                return null;
            }
        }

        /// <summary>
        /// Incoming callback requests are handed to the comms client, which turns them into the
        /// call updates that CallsOnUpdated sees.
        /// </summary>
        public Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage notification)
        {
            return Client.ProcessNotificationAsync(notification);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Warns when handlers are still registered at disposal and logs their count; those
                // handlers are dropped without being told.
                var logOp = CallHandlers.Count > 0 ? Logger.Warn() : Logger.Debug();
                logOp.Message("Disposing")
                    .Add("NumActiveCallHandlers", CallHandlers.Count)
                    .Write();

                CallHandlers.Clear();

                // Detached before Client.Dispose because the collection is read from Client.
                var callCollection = getCallCollectionDelegate(Client);
                callCollection.OnUpdated -= CallsOnUpdated;
                Client.Dispose();
            }
        }

        private static ICallCollection GetCallCollectionDefault(ICommunicationsClient commsClient)
            => commsClient.Calls(true);

        /// <summary>
        /// Added calls are logged at debug level with the full serialized resource and at info
        /// level with direction and ids. Removed calls are logged, any pending delete for that id
        /// is completed, and the handler is dropped.
        /// </summary>
        private void CallsOnUpdated(ICallCollection sender, CollectionEventArgs<ICall> args)
        {
            foreach (var call in args.AddedResources)
            {
                Logger.Debug(logOp => logOp
                    .Message("Calls updated")
                    .Add("Added resource", Serializer.SerializeObject(call.Resource))
                    .Add("Direction", call.Resource.Direction)
                    .Add("AppId", AppId)
                    .Add("CallId", call.Id)
                    .Add("SelfParticipantId", call.Resource.MyParticipantId)
                    .Add("MS-ScenarioId", call.ScenarioId));

                Logger.Info()
                    .Message("Call added")
                    .Add("Direction", call.Resource.Direction)
                    .Add("AppId", AppId)
                    .Add("CallId", call.Id)
                    .Add("SelfParticipantId", call.Resource.MyParticipantId)
                    .Add("MS-ScenarioId", call.ScenarioId)
                    .Write();
            }

            foreach (var call in args.RemovedResources)
            {
                Logger.Debug(logOp => logOp
                    .Message("Calls updated")
                    .Add("Removed resource", Serializer.SerializeObject(call.Resource))
                    .Add("AppId", AppId)
                    .Add("CallId", call.Id)
                    .Add("SelfParticipantId", call.Resource.MyParticipantId)
                    .Add("MS-ScenarioId", call.ScenarioId));

                Logger.Info()
                    .Message("Call removed")
                    .Add("AppId", AppId)
                    .Add("CallId", call.Id)
                    .Add("SelfParticipantId", call.Resource.MyParticipantId)
                    .Add("MS-ScenarioId", call.ScenarioId)
                    .Write();

                // Completing the source ends DeleteCallAsync's wait before the 30-second delay.
                // Removing the entry first keeps the timeout path from also forcing a removal.
                if (deleteCallTcss.TryRemove(call.Id, out var deleteCallTcs))
                {
                    deleteCallTcs.SetResult(true);
                }

                // The handler removal is logged only when a handler was stored under this id.
                if (CallHandlers.TryRemove(call.Id, out _))
                {
                    Logger.Debug()
                        .Message("Removed call handler")
                        .Add("AppId", AppId)
                        .Add("CallId", call.Id)
                        .Add("SelfParticipantId", call.Resource.MyParticipantId)
                        .Add("MS-ScenarioId", call.ScenarioId)
                        .Write();
                }
            }
        }

        private static Task TaskDelayDefaultAsync(TimeSpan delay, CancellationToken cancellationToken)
            => Task.Delay(delay, cancellationToken);

        private async Task<ICall> EstablishCallWithAppHostedMediaAsync(IGraphCallHandler callHandler,
            Call callResource, IMediaSession mediaSession, Guid msScenarioId,
            CancellationToken cancellationToken = default)
        {
            var callCollection = getCallCollectionDelegate(Client);

            ICall call;

            // Any exception from AddAsync, including cancellation, calls CallRejected on the
            // handler and is rethrown with its original stack.
            try
            {
                call = await callCollection.AddAsync(
                    callResource,
                    mediaSession,
                    msScenarioId,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                callHandler.CallRejected();
                throw;
            }

            // Stored before CallAccepted so the handler can be found when the removal event
            // arrives. The indexer overwrites any handler already kept for the same id.
            CallHandlers[call.Id] = callHandler;
            // The handler receives DeleteCallAsync, so hanging up goes through the path that waits
            // for the removal event.
            callHandler.CallAccepted(call, DeleteCallAsync);

            return call;
        }

        private async Task DeleteCallAsync(ICall call)
        {
            // Id and scenario id are captured first for logging once the call may be gone.
            var callId = call.Id;
            var msScenarioId = call.ScenarioId;

            var deleteCallTcs = new TaskCompletionSource<bool>();
            var deleteCallTask = deleteCallTcs.Task;

            // Registered before DeleteAsync so a removal event arriving during DeleteAsync finds
            // it. If the id already has a pending delete, TryAdd leaves the existing entry,
            // Debug.Assert reports it only in debug builds, and the method carries on.
            if (!deleteCallTcss.TryAdd(callId, deleteCallTcs))
            {
                Debug.Assert(false, "DeleteCallAsync was called twice with the same call (id=" + callId + ")");
            }

            try
            {
                await call.DeleteAsync().ConfigureAwait(false);
            }
            catch (ServiceException e)
            {
                // On a service error the pending entry is dropped and the call is force-removed
                // with the exception logged; other exception types reach the caller.
                deleteCallTcss.TryRemove(callId, out _);
                TryForceRemove(callId, msScenarioId, e);
                return;
            }

            // Races the removal event against a 30-second delay; the delay gets no cancellation
            // token, so it is not cut short once the event wins.
            var completedTask = await Task.WhenAny(
                deleteCallTask,
                taskDelayDelegate(TimeSpan.FromSeconds(30), default)).ConfigureAwait(false);

            if (completedTask != deleteCallTask)
            {
                // TryRemove settles the race. If the removal event took the entry just after the
                // delay finished, this fails and nothing is forced; otherwise the call is cleared
                // locally.
                if (deleteCallTcss.TryRemove(callId, out _))
                {
                    TryForceRemove(callId, msScenarioId);
                }
            }
        }

        /// <summary>
        /// Logs an error (with the exception when given), asks the call collection to drop the call
        /// locally, and logs whether TryForceRemove reported success.
        /// </summary>
        private void TryForceRemove(string callId, Guid msScenarioId, Exception ex = null)
        {
            var logOp = Logger.Error()
                .Message("Failed to terminate call. About to clear it manually")
                .Add(nameof(AppId), AppId)
                .Add("CallId", callId)
                .Add("MS-ScenarioId", msScenarioId);
            if (ex != null)
            {
                logOp = logOp.Exception(ex);
            }

            logOp.Write();

            var callCollection = getCallCollectionDelegate(Client);
            var forceRemoveSucceeded = callCollection.TryForceRemove(callId, out _);

            Logger.Error()
                .Message("Call was removed manually")
                .Add(nameof(AppId), AppId)
                .Add("CallId", callId)
                .Add("MS-ScenarioId", msScenarioId)
                .Add("Success", forceRemoveSucceeded)
                .Write();
        }

        internal delegate ICallCollection GetCallCollectionDelegate(ICommunicationsClient commsClient);

        internal delegate Task TaskDelayDelegate(TimeSpan delay, CancellationToken cancellationToken);
    }
}

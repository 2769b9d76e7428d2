using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Calls;
using Microsoft.Graph.CoreSDK.Serialization;
using Microsoft.Graph.Meetings;
using Microsoft.Graph.StatefulClient;
using Microsoft.Graph.StatefulClient.Authentication;
using Quabelix.Logging;
using Quabelix.Util;
using Quabelix.Util.WebApi.Logging;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Wraps one stateful Graph communications client and maps each active call id to the handler
	/// that placed it, so removal notifications reach the right handler.
	/// </summary>
	public class GraphCallClient : ThreadSafeDisposable, IInternalGraphCallClient
	{
		public GraphCallClient(
			GraphCallClientConfig config,
			IRequestAuthenticationProvider authenticationProvider,
			IStatefulClientBuilderFactory statefulClientBuilderFactory,
			ILogger logger,
			ILoggerFactory loggerFactory)
		{
			if (config == null)
				throw new ArgumentNullException(nameof(config));

			if (authenticationProvider == null)
				throw new ArgumentNullException(nameof(authenticationProvider));

			this.Logger = logger;

			// Outbound requests are logged with the Authorization header redacted, so bearer
			// tokens never reach the log output.
			var loggingMessageHandler = new LoggingMessageHandler(
				false,
				loggerFactory.Create($"{this.GetType().FullName}.{nameof(LoggingMessageHandler)}"),
				LoggingRedactors.RedactAuthorizationHeader)
			{
				InnerHandler = new HttpClientHandler()
			};
			// The second argument makes the HttpClient dispose the logging handler chain when the
			// client itself is disposed.
			var httpClient = new HttpClient(loggingMessageHandler, true);

			var statefulClientBuilder = statefulClientBuilderFactory.Create(config.AppName, config.AppId.ToString());

			statefulClientBuilder.SetAuthenticationProvider(authenticationProvider);
			statefulClientBuilder.SetNotificationUrl(config.NotificationCallbackUrl);

			statefulClientBuilder.SetServiceBaseUrl(config.PlaceCallEndpointUrl);
			statefulClientBuilder.SetHttpClient(httpClient, null);

			// Built only after every setting above is applied; changes to the builder after Build
			// are not expected to affect this client.
			this.Client = statefulClientBuilder.Build();
			// Subscribed here and detached in Dispose, so a disposed instance no longer receives
			// call collection events.
			this.Client.Calls().OnUpdated += this.CallsOnUpdated;

			// The builder goes back to its factory once the client is built.
			statefulClientBuilderFactory.Release(statefulClientBuilder);
		}

		private readonly static Serializer Serializer = new Serializer(indentWhenSerializing: true);

		private ILogger Logger { get; } = Quabelix.Logging.NullLogger.Instance;
		private ConcurrentDictionary<string, IGraphCallHandler> CallHandlers { get; } = new ConcurrentDictionary<string, IGraphCallHandler>();

		public Guid ClientId => this.Client.Id;

		private IStatefulClient Client { get; }

		public async Task<OnlineMeeting> GetOnlineMeetingAsync(Guid correlationId, string tenantId, string meetingId)
		{
			// An empty correlation id is rejected because it ties this request to service-side
			// logs.
			if (correlationId == Guid.Empty)
				throw new ArgumentNullException(nameof(correlationId));

			var onlineMeeting = await this.Client
				.Meetings()
				.GetAsync(meetingId, tenantId, correlationId)
				.ConfigureAwait(false);

			return onlineMeeting;
		}

		public async Task JoinMeetingAsync(
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			ChatInfo chatInfo,
			MeetingInfo meetingInfo,
			Identity callerGuestIdentity = null,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default)
		{
			var graphCallFactory = new GraphCallFactory();

			var callResource = graphCallFactory.CreateMeetingCall(
				correlationId,
				tenantId,
				chatInfo,
				meetingInfo,
				callerGuestIdentity);

			await this.EstablishCallWithAppHostedMediaAsync(
					callHandler,
					callResource,
					mediaSession,
					removeFromDefaultAudioRoutingGroup,
					cancellationToken)
				.ConfigureAwait(false);
		}

		public async Task MakeUserPeerToPeerCallAsync(
			IGraphCallHandler callHandler,
			IMediaSession mediaSession,
			Guid correlationId,
			string tenantId,
			string objectId,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default)
		{
			var graphCallFactory = new GraphCallFactory();

			var callResource = graphCallFactory.CreateUserPeerToPeerCall(
				correlationId,
				tenantId,
				objectId);

			await this.EstablishCallWithAppHostedMediaAsync(
					callHandler,
					callResource,
					mediaSession,
					removeFromDefaultAudioRoutingGroup,
					cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Webhook requests sent to the notification URL must be passed here so the stateful client
		/// can update its calls and raise OnUpdated.
		/// </summary>
		public Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage notification)
		{
			return this.Client.ProcessNotificationAsync(notification);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.Logger.Debug()
					.Message("Disposing")
					.Add("NumActiveCallHandlers", this.CallHandlers.Count)
					.Write();

				// Handlers still registered get no StatefulCallRemoved callback; they are simply
				// dropped.
				this.CallHandlers.Clear();
				this.Client.Calls().OnUpdated -= this.CallsOnUpdated;
				this.Client.Dispose();
			}
		}

		[Obsolete]
		private IDefaultContainerClient GetStatelessClientForTenantId(string tenantId)
		{
			var requestAuthenticationProvider = this.Client.AuthenticationProvider;
			var url = this.Client.BaseUrl;
			var authenticationProvider = new DelegateAuthenticationProvider(
				async request => await requestAuthenticationProvider.AuthenticateOutboundRequestAsync(request, tenantId).ConfigureAwait(false));
			return new DefaultContainerClient(url, authenticationProvider);
		}

		private async Task<ICall> EstablishCallWithAppHostedMediaAsync(
			IGraphCallHandler callHandler,
			Call callResource,
			IMediaSession mediaSession,
			bool removeFromDefaultAudioRoutingGroup = false,
			System.Threading.CancellationToken cancellationToken = default)
		{
			var callCollection = this.Client.Calls();

			var statefulCall = await callCollection.AddAsync(
					callResource,
					mediaSession,
					removeFromDefaultAudioRoutingGroup,
					cancellationToken)
				.ConfigureAwait(false);

			// Registered only after AddAsync succeeds, so a failed or cancelled call leaves no
			// handler behind. A repeated id replaces the earlier handler.
			this.CallHandlers[statefulCall.Resource.Id] = callHandler;
			callHandler.SetStatefulCall(statefulCall);

			return statefulCall;
		}

		/// <summary>
		/// Added calls are only logged; handlers for them were already registered when the call was
		/// placed.
		/// </summary>
		private void CallsOnUpdated(ICallCollection sender, CollectionEventArgs<ICall> args)
		{
			foreach (var call in args.AddedResources)
			{
				this.Logger
					.Debug(logOp => logOp
						.Message("Calls updated")
						.Add("Added resource", Serializer.SerializeObject(call.Resource))
						.Add("CallId", call.Id)
						.Add("MS-CorrelationId", call.CorrelationId));
			}

			foreach (var call in args.RemovedResources)
			{
				this.Logger
					.Debug(logOp => logOp
						.Message("Calls updated")
						.Add("Removed resource", Serializer.SerializeObject(call.Resource))
						.Add("CallId", call.Id)
						.Add("MS-CorrelationId", call.CorrelationId));

				// TryRemove makes sure each handler is notified at most once, and calls placed
				// outside this client, which have no handler, are ignored.
				if (this.CallHandlers.TryRemove(call.Id, out IGraphCallHandler callHandler))
				{
					this.Logger.Debug()
						.Message("Removing call handler")
						.Add("CallId", call.Id)
						.Add("MS-CorrelationId", call.CorrelationId)
						.Write();

					callHandler.StatefulCallRemoved();
				}
			}
		}
	}
}

/*
 * Places and ends Graph communications calls whose media the app hosts, through a comms client
 * built in the constructor. Meeting joins and peer-to-peer calls each build a call resource and
 * share one path that adds the call, registers the caller's handler by call id and gives the
 * handler a delete callback. The call collection's update event is handled by CallsOnUpdated,
 * which logs added and removed calls; for a removed call it completes any pending delete wait and
 * drops the handler. DeleteCallAsync and CallsOnUpdated share two dictionaries keyed by call id,
 * and a delete forces a local removal if the removal event has not come within 30 seconds.
 */
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Graph.Communications.Client;
using Microsoft.Graph.Communications.Client.Authentication;
using Microsoft.Graph.Communications.Core.Serialization;
using Microsoft.Graph.Communications.Resources;
using Quabelix.Logging;
using Quabelix.TeamsSDK.Graph.Internal;
using Quabelix.Util;
using Quabelix.Web.Util.Logging;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.TeamsSDK.Graph.Call
{
	public class GraphCallClient : ThreadSafeDisposable, IInternalGraphCallClient
	{
		private static readonly CommsSerializer Serializer = new CommsSerializer(true);
		/// <summary>
		/// The collection lookup and the delay are delegates so the internal constructor can swap
		/// them, for example for a delay that completes at once instead of waiting 30 seconds.
		/// </summary>
		internal delegate ICallCollection GetCallCollectionDelegate(ICommunicationsClient commsClient);
		internal delegate Task TaskDelayDelegate(TimeSpan delay, CancellationToken cancellationToken);
		private readonly GetCallCollectionDelegate getCallCollectionDelegate;
		private readonly TaskDelayDelegate taskDelayDelegate;
		/// <summary>
		/// Pending deletes, one completion source per call id. DeleteCallAsync adds an entry and
		/// removes it again after a service error or a timeout, while CallsOnUpdated removes and
		/// completes it when the call leaves the collection; whichever side removes the entry first
		/// is the one that acts on it.
		/// </summary>
		private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> deleteCallTcss;
		/// <summary>
		/// Handlers of established calls, keyed by call id: added once AddAsync succeeds, removed
		/// by the call's removal event, and all cleared on Dispose.
		/// </summary>
		private readonly ConcurrentDictionary<string, IGraphCallHandler> callHandlers = new ConcurrentDictionary<string, IGraphCallHandler>();

		/// <summary>
		/// Uses the real collection lookup and Task.Delay.
		/// </summary>
		public GraphCallClient(GraphCallClientConfig config, IRequestAuthenticationProvider authenticationProvider,
			ICommunicationsClientBuilderFactory commsClientBuilderFactory, ILogger logger, ILoggerFactory loggerFactory) :
			this(config, authenticationProvider, commsClientBuilderFactory, logger, loggerFactory, GetCallCollectionDefault, TaskDelayDefaultAsync)
		{
		}

		internal GraphCallClient(GraphCallClientConfig config, IRequestAuthenticationProvider authenticationProvider,
			ICommunicationsClientBuilderFactory commsClientBuilderFactory, ILogger logger, ILoggerFactory loggerFactory, GetCallCollectionDelegate getCallCollectionDelegate, TaskDelayDelegate taskDelayDelegate)
		{
			// Only config and authenticationProvider are checked; the factories and loggers are
			// used as given.
			if (config == null)
			{
				throw new ArgumentNullException(nameof(config));
			}

			if (authenticationProvider == null)
			{
				throw new ArgumentNullException(nameof(authenticationProvider));
			}

			Logger = logger;
			this.getCallCollectionDelegate = getCallCollectionDelegate;
			this.taskDelayDelegate = taskDelayDelegate;
			AppId = config.AppId;

			deleteCallTcss = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();
			// Outgoing requests pass through a logging handler whose redactor is given the
			// auth-header finder, then through a plain HttpClientHandler that sends them.
			var loggingMessageHandler = new LoggingMessageHandler(
				loggerFactory.Create(string.Join(".", GetType().FullName, nameof(LoggingMessageHandler))),
				new LoggingRedactor(new[] { LoggingRedactor.FindAuthHeader }))
			{
				InnerHandler = new HttpClientHandler()
			};
			var httpClient = new HttpClient(loggingMessageHandler);
			// The builder is named from the config's app name and app id string; notifications
			// come back to NotificationCallbackUrl, and calls are placed against
			// PlaceCallEndpointUrl.
			ICommunicationsClientBuilder commsBuilder = commsClientBuilderFactory.Create(config.AppName, config.AppId.ToString());
			commsBuilder.SetAuthenticationProvider(authenticationProvider);
			commsBuilder.SetNotificationUrl(config.NotificationCallbackUrl);
			commsBuilder.SetServiceBaseUrl(config.PlaceCallEndpointUrl);
			commsBuilder.SetHttpClient(httpClient);

			Client = commsBuilder.Build();

			// Subscribes once for the client's lifetime; Dispose unsubscribes from the collection
			// it gets through the same delegate.
			ICallCollection callCollection = this.getCallCollectionDelegate(Client);
			callCollection.OnUpdated += CallsOnUpdated;
		}

		public Guid ClientId => Client.Id;
		public Guid AppId { get; }
		private ILogger Logger { get; }
		private ICommunicationsClient Client { get; }

		public Task<ICall> JoinMeetingAsync(IGraphCallHandler callHandler, IMediaSession mediaSession, Guid msScenarioId,
			string tenantId, ChatInfo chatInfo,
			MeetingInfo meetingInfo, bool lobbyBypass, Identity callerGuestIdentity = null,
			CancellationToken cancellationToken = default)
		{
			// An empty scenario id is rejected before any call resource is built.
			if (msScenarioId == Guid.Empty)
			{
				throw new ArgumentNullException(nameof(msScenarioId));
			}

			var graphCallFactory = new GraphCallFactory();
			var callResource = graphCallFactory.CreateMeetingCall(tenantId, chatInfo, meetingInfo, lobbyBypass, callerGuestIdentity);
			return EstablishCallWithAppHostedMediaAsync(callHandler, callResource, mediaSession, msScenarioId, cancellationToken);
		}

		public Task<ICall> MakeUserPeerToPeerCallAsync(IGraphCallHandler callHandler, IMediaSession mediaSession, Guid msScenarioId,
			string tenantId, string objectId, CancellationToken cancellationToken = default)
		{
			if (msScenarioId == Guid.Empty)
			{
				throw new ArgumentNullException(nameof(msScenarioId));
			}

			var graphCallFactory = new GraphCallFactory();
			Microsoft.Graph.Call callResource = graphCallFactory.CreateUserPeerToPeerCall(tenantId, objectId);
			return EstablishCallWithAppHostedMediaAsync(callHandler, callResource, mediaSession, msScenarioId, cancellationToken);
		}

		public Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage notification)
		{
			return Client.ProcessNotificationAsync(notification);
		}

		/// <summary>
		/// Logs at warning level when handlers are still registered, with their count; the handlers
		/// are dropped without being told. The event is detached before Client.Dispose because the
		/// collection is read from Client.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				(!callHandlers.IsEmpty ? Logger.Warn() : Logger.Debug())
					.Message("Disposing")
					.Add("NumActiveCallHandlers", callHandlers.Count)
					.Write();

				callHandlers.Clear();

				ICallCollection callCollection = getCallCollectionDelegate(Client);
				callCollection.OnUpdated -= CallsOnUpdated;

				Client.Dispose();
			}
		}

		private static ICallCollection GetCallCollectionDefault(ICommunicationsClient commsClient) => commsClient.Calls();

		private static Task TaskDelayDefaultAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);

		private async Task<ICall> EstablishCallWithAppHostedMediaAsync(IGraphCallHandler callHandler, Microsoft.Graph.Call callResource,
			IMediaSession mediaSession, Guid msScenarioId, CancellationToken cancellationToken = default)
		{
			ICallCollection callCollection = getCallCollectionDelegate(Client);

			ICall call;
			try
			{
				// Any exception from AddAsync, including cancellation, makes the handler's
				// CallRejected run first, and `throw;` then rethrows it with its original stack.
				call = await callCollection.AddAsync(callResource, mediaSession, msScenarioId, cancellationToken)
					.ConfigureAwait(false);
			}
			catch (Exception)
			{
				callHandler.CallRejected();
				throw;
			}

			// Stored before CallAccepted so the handler is in place when the removal event looks
			// it up; the indexer overwrites any handler already stored for the same id.
			callHandlers[call.Id] = callHandler;
			// DeleteCallAsync is handed over as the callback, so the handler ends the call through
			// the path that waits for the removal event.
			callHandler.CallAccepted(call, DeleteCallAsync);

			return call;
		}

		private async Task DeleteCallAsync(ICall call)
		{
			// Id and scenario id are read up front for the logging that follows once the call may
			// be gone.
			string callId = call.Id;
			Guid msScenarioId = call.ScenarioId;

			var deleteCallTcs = new TaskCompletionSource<bool>();
			Task<bool> deleteCallTask = deleteCallTcs.Task;
			// Registered before DeleteAsync, so a removal event that arrives while DeleteAsync is
			// still running finds the entry and completes it.
			deleteCallTcss.TryAdd(callId, deleteCallTcs);

			try
			{
				await call.DeleteAsync().ConfigureAwait(false);
			}
			catch (ServiceException serviceException)
			{
				// On a service error the pending entry is dropped and the call is force-removed,
				// and the exception is logged with it; exceptions of any other type reach the
				// caller.
				deleteCallTcss.TryRemove(callId, out _);
				TryForceRemove(callId, msScenarioId, serviceException);
				return;
			}

			// Races the removal event against a 30-second delay; the delay gets no cancellation
			// token, so it always runs out its full time.
			Task completedTask = await Task.WhenAny(deleteCallTask, taskDelayDelegate(TimeSpan.FromSeconds(30), default))
				.ConfigureAwait(false);
			if (completedTask != deleteCallTask)
			{
				// TryRemove settles the race. If the event removed the entry just after the delay
				// won, TryRemove fails and no forced removal runs; if the entry is still there,
				// the call is cleared locally.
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
			ILoggingOperation logOp = Logger.Error()
				.Message("Failed to terminate call. About to clear it manually")
				.Add("AppId", AppId)
				.Add("CallId", callId)
				.Add("MS-ScenarioId", msScenarioId);

			if (ex != null)
			{
				logOp = logOp.Exception(ex);
			}

			logOp.Write();

			ICallCollection callCollection = getCallCollectionDelegate(Client);
			bool success = callCollection.TryForceRemove(callId, out _);

			Logger.Error()
				.Message("Call was removed manually")
				.Add("AppId", AppId)
				.Add("CallId", callId)
				.Add("MS-ScenarioId", msScenarioId)
				.Add("Success", success)
				.Write();
		}

		/// <summary>
		/// Added calls are logged twice: at debug level with the whole serialized resource, and at
		/// info level with direction and ids. For each removed call it completes and removes the
		/// pending delete, then drops its handler. The handler removal is logged only when a
		/// handler was stored under that id.
		/// </summary>
		private void CallsOnUpdated(ICallCollection sender, CollectionEventArgs<ICall> args)
		{
			foreach (ICall call in args.AddedResources)
			{
				Logger.Debug(logOp => logOp.Message("Calls updated")
					.Add("Added resource", Serializer.SerializeObject(call.Resource))
					.Add("Direction", call.Resource.Direction)
					.Add("AppId", AppId)
					.Add("CallId", call.Id)
					.Add("SelfParticipantId", call.Resource.MyParticipantId)
					.Add("MS-ScenarioId", call.ScenarioId)
				);

				Logger.Info()
					.Message("Call added")
					.Add("Direction", call.Resource.Direction)
					.Add("AppId", AppId)
					.Add("CallId", call.Id)
					.Add("SelfParticipantId", call.Resource.MyParticipantId)
					.Add("MS-ScenarioId", call.ScenarioId)
					.Write();
			}

			foreach (ICall call in args.RemovedResources)
			{
				Logger.Debug(logOp => logOp.Message("Calls updated")
					.Add("Removed resource", Serializer.SerializeObject(call.Resource))
					.Add("AppId", AppId)
					.Add("CallId", call.Id)
					.Add("SelfParticipantId", call.Resource.MyParticipantId)
					.Add("MS-ScenarioId", call.ScenarioId)
				);

				Logger.Info()
					.Message("Call removed")
					.Add("AppId", AppId)
					.Add("CallId", call.Id)
					.Add("SelfParticipantId", call.Resource.MyParticipantId)
					.Add("MS-ScenarioId", call.ScenarioId)
					.Write();

				if (deleteCallTcss.TryRemove(call.Id, out TaskCompletionSource<bool> tcs))
				{
					tcs.SetResult(true);
				}

				if (callHandlers.TryRemove(call.Id, out _))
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
	}
}

/*
 * Lets conference-room video systems reach meetings and peer-to-peer calls on the cloud calling
 * platform, acting as the gateway's call handler for both protocols. The calling platform posts
 * notifications to the hosted web server, and they are relayed to the call client. Target
 * addresses are parsed and resolved before a call leg is built for each call. The call-leg set,
 * the shutdown flag and the shutdown completion source are only touched inside delegates run on
 * the reactor, which keeps their updates in one order. Calls must go InitAsync, then StartAsync,
 * then StopAsync: lookups and leg creation are refused until start, and during and after shutdown.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Graph.Communications.Client.Authentication;
using Quabelix.AppServices;
using Quabelix.Calling;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.TeamsBot.Web;
using Quabelix.Logging;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;
using Quabelix.Threading.Tasks;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.Util;
using Quabelix.Web.AspNetCore;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	public sealed class GraphCallingPlatformService : ThreadSafeDisposable, IService, IGraphCallingPlatformRequestHandler, ICallProtocolHandler
	{
		/// <summary>
		/// Holds every leg created here that has not yet raised Inactive. Legs are added in
		/// CreateCallLegForTargetAddressAsync and removed in CallLeg_Inactive.
		/// </summary>
		private readonly HashSet<IInternalTeamsMeetingCallLeg> callLegs = new HashSet<IInternalTeamsMeetingCallLeg>();

		/// <summary>
		/// Completed once shutdown has no live legs left. StopAsync completes it at once when the
		/// set is already empty; otherwise CallLeg_Inactive completes it when the last leg is
		/// removed.
		/// </summary>
		private readonly TaskCompletionSource<bool> callLegsDisposedTcs = new TaskCompletionSource<bool>();

		private readonly IGatewayCallControl callControl;

		private readonly IGraphCallWebServerFactory webServerFactory;

		private readonly ITeamsMeetingCallLegFactory teamsMeetingCallLegFactory;

		private readonly IMiniReactor reactor;

		private readonly IGraphCallWebServer appWebServer;

		private readonly IInternalGraphCallClient graphCallClient;

		private readonly IGraphClient graphClient;

		private readonly ITeamsCallTargetResolver teamsCallTargetResolver;

		/// <summary>
		/// Set only after the web server has started. Until then, lookups return false and leg
		/// creation throws.
		/// </summary>
		private bool started;

		/// <summary>
		/// Set by StopAsync on the reactor. New lookups and new legs are refused once it is set.
		/// </summary>
		private bool isDying;

		public GraphCallingPlatformService(IGatewayCallControl callControl, GraphCallingPlatformServiceConfig config, IGraphCallWebServerFactory webServerFactory, IAuthenticationProviderFactory authenticationProviderFactory, IGraphClientFactory graphClientFactory, IGraphCallClientFactory graphCallClientFactory, ITeamsMeetingCallLegFactory teamsMeetingCallLegFactory, ITeamsCallTargetResolverFactory teamsCallTargetResolverFactory, IMiniReactor reactor, ILogger logger)
		{
			this.callControl = callControl;
			this.webServerFactory = webServerFactory;
			this.teamsMeetingCallLegFactory = teamsMeetingCallLegFactory;
			this.reactor = reactor;
			Logger = logger;
			// The web server is created first because its notification callback URL goes into the
			// call client config on the next line.
			appWebServer = webServerFactory.Create(config.WebApiListeningIpAddress, config.WebApiListeningPort, config.WebApiPublicFqdn, config.WebApiPublicPort, config.WebApiCertificateThumbprint);
			GraphCallClientConfig graphCallClientConfig = new GraphCallClientConfig(config.AppCredentials.MicrosoftAppId, config.AppDisplayName, appWebServer.CallControlNotificationCallbackUrl, config.CallingPlatformEndpointUri);
			// One authentication provider, built from the app id, password and token resource id,
			// is shared by the call client and the Graph client.
			IRequestAuthenticationProvider authenticationProvider = authenticationProviderFactory.Create(new AppAuthenticationConfig(config.AppCredentials.MicrosoftAppId, config.AppCredentials.MicrosoftAppPassword, config.CallingPlatformEndpointAuthTokenResourceId));
			graphCallClient = graphCallClientFactory.Create(graphCallClientConfig, authenticationProvider);
			graphClient = graphClientFactory.Create(graphCallClientConfig.PlaceCallEndpointUrl, authenticationProvider);
			// The resolver parses and resolves meeting targets through the Graph client built just
			// above.
			teamsCallTargetResolver = teamsCallTargetResolverFactory.Create(graphClient);
		}

		public string ServiceName => null;

		private ILogger Logger { get; }

		public Task InitAsync()
		{
			// The same instance handles both meeting and peer-to-peer call protocols.
			callControl.RegisterCallHandler(CallProtocol.TeamsMeeting, this);
			callControl.RegisterCallHandler(CallProtocol.TeamsPeerToPeerCall, this);
			return Task.CompletedTask;
		}

		public async Task StartAsync()
		{
			await appWebServer.StartAsync().ConfigureAwait(continueOnCapturedContext: false);
			started = true;
		}

		public async Task StopAsync()
		{
			// Setting the flag and reading the set happen in one reactor step. No leg can be added
			// between the count check and the disconnect loop.
			await reactor.RunAndAwaitAsync(delegate
			{
				isDying = true;
				ILogger logger = Logger;
				ILoggingOperation loggableValueDictionaryBuilder = ((ILoggerFluent)logger).Info().Message("Waiting for all call legs to become inactive");
				int value = callLegs.Count;
				loggableValueDictionaryBuilder.Add("NumActiveCallLegs", value).Write();
				if (callLegs.Count != 0)
				{
					DisconnectReason<DisconnectInfo> reason = new DisconnectReason<DisconnectInfo>("Process is shutting down", null);
					foreach (IInternalTeamsMeetingCallLeg item in callLegs)
					{
						// Disconnect only starts ending the leg. Each leg leaves the set later,
						// through its Inactive event.
						item.Disconnect(reason);
					}
				}
				else
				{
					callLegsDisposedTcs.SetResult(result: true);
				}
			}).ConfigureAwait(continueOnCapturedContext: false);
			// Blocks until every leg has gone inactive. Only after that is the web server stopped,
			// so platform notifications for the closing calls can still arrive.
			await callLegsDisposedTcs.Task.ConfigureAwait(continueOnCapturedContext: false);
			ILogger logger2 = Logger;
			((ILoggerFluent)logger2).Info().Message("All call legs have been disposed").Write();
			await appWebServer.StopAsync().ConfigureAwait(continueOnCapturedContext: false);
		}

		public async Task<HttpResponseMessage> ProcessGraphNotificationRequestAsync(HttpRequest graphNotificationRequest)
		{
			HttpResponseMessage graphNotificationResponse;
			try
			{
				// The incoming ASP.NET Core request is converted to an HttpRequestMessage for the
				// call client, whose response is returned to the caller.
				graphNotificationResponse = await graphCallClient.ProcessNotificationAsync(graphNotificationRequest.ToHttpRequestMessage()).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex)
			{
				ILogger logger = Logger;
				((ILoggerFluent)logger).Error().Message("{0} threw an exception", "ProcessNotificationAsync").Exception(ex).Write();
				// Any failure in notification handling is logged and answered with status 500
				// instead of being thrown to the web server.
				graphNotificationResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
			}
			// Every response carries Connection: close, including the 500 built in the catch
			// block.
			graphNotificationResponse.Headers.ConnectionClose = true;
			return graphNotificationResponse;
		}

		public async Task<bool> LookupCallTargetAddressAsync(CallProtocol targetProtocol, string targetAddress)
		{
			if (!started)
			{
				return false;
			}
			// The completion source lets the reactor delegate start the lookup and return without
			// waiting on the network call. The method then awaits the result outside the reactor.
			TaskCompletionSource<bool> lookupOnlineMeetingTcs = new TaskCompletionSource<bool>();
			await reactor.RunAndAwaitAsync(delegate
			{
				if (isDying)
				{
					lookupOnlineMeetingTcs.SetResult(result: false);
				}
				else
				{
					(string, string) tuple;
					try
					{
						tuple = teamsCallTargetResolver.ParseTeamsTargetAddress(targetProtocol, targetAddress);
					}
					catch (ArgumentException)
					{
						// An address that fails to parse yields false rather than an exception.
						lookupOnlineMeetingTcs.SetResult(result: false);
						return;
					}
					Task<bool> chainTask = LookupOnlineMeetingAsync(tuple.Item1, tuple.Item2);
					chainTask.ChainToTaskCompletionSource(lookupOnlineMeetingTcs);
					async Task<bool> LookupOnlineMeetingAsync(string tenantId, string meetingId)
					{
						// Each lookup gets a fresh correlation id, which ties its start, failure
						// and success log entries together.
						Guid guid = Guid.NewGuid();
						ILogger logger2 = Logger;
						((ILoggerFluent)logger2).Info().Message("Looking up Teams meeting").Add("AppId", graphCallClient.AppId)
							.Add("TenantId", tenantId)
							.Add("MeetingId", meetingId)
							.Add("CorrelationId", guid)
							.Write();
						try
						{
							if (await teamsCallTargetResolver.ResolveTeamsTargetAsync(targetProtocol, tenantId, meetingId, guid).ConfigureAwait(continueOnCapturedContext: false) == null)
							{
								// No meeting has this VTC id.
								return false;
							}
						}
						catch (Exception exception) when (exception is Microsoft.Graph.ServiceException || exception is InvalidOperationException)
						{
							ILogger logger3 = Logger;
							((ILoggerFluent)logger3).Info().Message("Teams meeting lookup failed").Exception(exception)
								.Add("AppId", graphCallClient.AppId)
								.Add("TenantId", tenantId)
								.Add("MeetingId", meetingId)
								.Add("CorrelationId", guid)
								.Write();
							// A Graph service error or an invalid-operation error counts as "meeting
							// not found" and gives false. Any other exception is not caught here.
							return false;
						}
						ILogger logger4 = Logger;
						((ILoggerFluent)logger4).Info().Message("Teams meeting lookup succeeded").Add("AppId", graphCallClient.AppId)
							.Add("TenantId", tenantId)
							.Add("MeetingId", meetingId)
							.Add("CorrelationId", guid)
							.Write();
						return true;
					}
				}
			}).ConfigureAwait(continueOnCapturedContext: false);
			return await lookupOnlineMeetingTcs.Task.ConfigureAwait(continueOnCapturedContext: false);
		}

		public async Task<ICalleeLeg> CreateCallLegForTargetAddressAsync(CallInfo callInfo)
		{
			if (!started)
			{
				throw new Calling.Exceptions.CreateCallLegException("GraphCallingPlatformService has not started");
			}
			// Leg creation runs in three steps: parse on the reactor, resolve off it, then build
			// and register the leg on the reactor again.
			TaskCompletionSource<(string, Microsoft.Graph.OnlineMeeting)> lookupOnlineMeetingTcs = new TaskCompletionSource<(string, Microsoft.Graph.OnlineMeeting)>();
			await reactor.RunAndAwaitAsync(delegate
			{
				if (isDying)
				{
					throw new Calling.Exceptions.CreateCallLegException("GraphCallingPlatformService is being shut down");
				}
				(string, string) tuple;
				try
				{
					tuple = teamsCallTargetResolver.ParseTeamsTargetAddress(callInfo.TargetProtocol, callInfo.TargetAddress);
				}
				catch (ArgumentException innerException)
				{
					// A parse failure is rewrapped so the caller always sees a
					// CreateCallLegException, carrying the bad address.
					throw new Calling.Exceptions.CreateCallLegException("Invalid target address " + callInfo.TargetAddress, innerException);
				}
				Task<(string, Microsoft.Graph.OnlineMeeting)> chainTask = LookupOnlineMeetingAsync(tuple.Item1, tuple.Item2);
				chainTask.ChainToTaskCompletionSource(lookupOnlineMeetingTcs);
				async Task<(string, Microsoft.Graph.OnlineMeeting)> LookupOnlineMeetingAsync(string tenantId, string meetingId)
				{
					CorrelationContext correlationContext = callInfo.CorrelationContext;
					ILogger logger3 = Logger;
					((ILoggerFluent)logger3).Info().Message("Resolving VTC short key").Add("AppId", graphCallClient.AppId)
						.Add("TenantId", tenantId)
						.Add("VtcShortKey", meetingId)
						.SetCorrelationContext(correlationContext)
						.Write();
					Microsoft.Graph.OnlineMeeting meeting;
					try
					{
						// Unlike LookupCallTargetAddressAsync, this lookup reuses the call's
						// primary correlation id, so its log entries match the rest of the call.
						meeting = await teamsCallTargetResolver.ResolveTeamsTargetAsync(callInfo.TargetProtocol, tenantId, meetingId, callInfo.CorrelationContext.PrimaryCorrelationId).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Microsoft.Graph.ServiceException ex)
					{
						// Builds a single-line message for the caller from the Graph error. For
						// example, code "itemNotFound" and message "Meeting\r\nmissing" give
						// "Failed to resolve VTC short key. Code: itemNotFound. Message: Meeting
						// missing."
						StringBuilder stringBuilder = new StringBuilder("Failed to resolve VTC short key.");
						Microsoft.Graph.Error error = ex.Error;
						if (error != null)
						{
							if (!string.IsNullOrEmpty(error.Code))
							{
								stringBuilder.AppendFormat(" Code: {0}", error.Code);
								if (!error.Code.EndsWith("."))
								{
									stringBuilder.Append('.');
								}
							}
							if (!string.IsNullOrEmpty(error.Message))
							{
								// CRLF and lone CR are first turned into LF, then every LF into a
								// space, so a multi-line message stays on one line.
								string message = error.Message.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", " ");
								stringBuilder.AppendFormat(" Message: {0}", message);
								if (!error.Message.EndsWith("."))
								{
									stringBuilder.Append('.');
								}
							}
						}
						ILogger logger4 = Logger;
						((ILoggerFluent)logger4).Info().Message("Failed to resolve VTC short key").Exception(ex)
							.Add("AppId", graphCallClient.AppId)
							.Add("TenantId", tenantId)
							.Add("VtcShortKey", meetingId)
							.SetCorrelationContext(correlationContext)
							.Write();
						throw new Calling.Exceptions.CreateCallLegException(stringBuilder.ToString(), ex);
					}
					catch (InvalidOperationException ex2)
					{
						ILogger logger5 = Logger;
						((ILoggerFluent)logger5).Info().Message("Failed to resolve VTC short key").Exception(ex2)
							.Add("AppId", graphCallClient.AppId)
							.Add("TenantId", tenantId)
							.Add("VtcShortKey", meetingId)
							.SetCorrelationContext(correlationContext)
							.Write();
						throw new Calling.Exceptions.CreateCallLegException("Failed to resolve VTC short key.", ex2);
					}
					if (meeting == null)
					{
						throw new Calling.Exceptions.CreateCallLegException("Failed to resolve VTC short key.");
					}
					ILogger logger6 = Logger;
					((ILoggerFluent)logger6).Info().Message("VTC short key was successfully resolved").Add("AppId", graphCallClient.AppId)
						.Add("TenantId", tenantId)
						.Add("VtcShortKey", meetingId)
						.SetCorrelationContext(correlationContext)
						.Write();
					return (tenantId, meeting);
				}
			}).ConfigureAwait(continueOnCapturedContext: false);
			(string, Microsoft.Graph.OnlineMeeting) result = await lookupOnlineMeetingTcs.Task.ConfigureAwait(continueOnCapturedContext: false);
			return await reactor.RunAndAwaitAsync<ICalleeLeg>(delegate
			{
				// Checked again because shutdown may have begun while the meeting was being
				// resolved off the reactor. Without this check, a leg could be added after
				// StopAsync had already disconnected the others.
				if (isDying)
				{
					throw new Calling.Exceptions.CreateCallLegException("GraphCallingPlatformService is being shut down");
				}
				IInternalTeamsMeetingCallLeg internalTeamsMeetingCallLeg = teamsMeetingCallLegFactory.CreateCallLeg(graphClient, graphCallClient, callInfo, result.Item2, result.Item1);
				// The Inactive handler is attached before the leg enters the set, so a leg in the
				// set is always removed when it goes inactive.
				internalTeamsMeetingCallLeg.Inactive += CallLeg_Inactive;
				callLegs.Add(internalTeamsMeetingCallLeg);
				return internalTeamsMeetingCallLeg;
			}).ConfigureAwait(continueOnCapturedContext: false);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Disposes the call client and returns the web server to the factory that created
				// it. Call legs are not touched here; StopAsync deals with them.
				graphCallClient.Dispose();
				webServerFactory.Release(appWebServer);
			}
		}

		private void CallLeg_Inactive(object sender, EventArgs e)
		{
			// Removal is done on the reactor, like every other change to callLegs and every read
			// of isDying.
			reactor.Run(delegate
			{
				IInternalTeamsMeetingCallLeg internalTeamsMeetingCallLeg = (IInternalTeamsMeetingCallLeg)sender;
				internalTeamsMeetingCallLeg.Inactive -= CallLeg_Inactive;
				callLegs.Remove(internalTeamsMeetingCallLeg);
				// The leg is disposed here, after it leaves the set. The leg's disposal therefore
				// rests with this service.
				internalTeamsMeetingCallLeg.Dispose();
				// The check matters only during shutdown. For example, with two legs, the first
				// removal leaves a count of 1 and nothing happens; the second leaves 0 and lets
				// StopAsync continue.
				if (isDying && callLegs.Count == 0)
				{
					callLegsDisposedTcs.SetResult(result: true);
				}
			});
		}
	}
}

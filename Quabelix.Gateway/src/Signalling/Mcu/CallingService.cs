/*
 * Connects incoming MCU API calls to the gateway's call control and tracks every call leg it
 * creates until that leg goes inactive. InitAsync subscribes to the MCU handler's Resolve and
 * IncomingCall events and registers this object as the call handler for
 * QuabelixInfinityGatewayCall. Each incoming call gets a leg from the factory, is added to
 * callLegs and is placed through callControl. StopAsync sets isDying, disconnects the open legs
 * and waits on callLegsDisposedTcs. That task is completed at once when no legs are open, or later
 * by CallLeg_Inactive when the last leg is removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Quabelix.Gateway.Config;
using Quabelix.Gateway.Core.Web;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Calling;
using Quabelix.Logging;
using Quabelix.McuApi;
using Quabelix.McuApi.Protocol;
using Quabelix.Security.Cryptography;
using Quabelix.Security.Cryptography.X509Certificates;
using Quabelix.Threading.Tasks;
using Quabelix.Util;
using Quabelix.Web.Util.Authentication;
using Quabelix.Web.Util.Logging;
using ResolveEventArgs = Quabelix.McuApi.ResolveEventArgs;
using CorrelationContext = Quabelix.Calling.CorrelationContext;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;

namespace Quabelix.Gateway.Signalling.Mcu
{
	public sealed class CallingService :
		ThreadSafeDisposable
		, Quabelix.AppServices.IService
		, ICallProtocolHandler
		, Quabelix.Calling.ICallProtocolHandler<ICalleeLeg, CallProtocol, CallInfo>
	{
		/// <summary>
		/// These two caps are passed to MediaOffer as the maximum simulcast input stream counts for
		/// video and for presentation.
		/// </summary>
		private const int MaxVideoInputSimulcastStreams = 4;
		private const int MaxPresentationInputSimulcastStreams = 4;

		/// <summary>
		/// Legs whose call has been handed to call control and which have not yet raised Inactive.
		/// The set is changed by handlers wrapped through delegateWrapper and inside reactor.Run in
		/// StopAsync.
		/// </summary>
		private readonly HashSet<IInternalMcuCallLeg> callLegs = new HashSet<IInternalMcuCallLeg>();
		/// <summary>
		/// StopAsync awaits this task. It is completed either by StopAsync when no legs are open or
		/// by CallLeg_Inactive when the last leg is removed after shutdown has begun.
		/// </summary>
		private readonly TaskCompletionSource<bool> callLegsDisposedTcs = new TaskCompletionSource<bool>();
		private readonly IGatewayCallControl callControl;
		private readonly ICertificateValidatorFactory certificateValidatorFactory;
		private readonly IMcuCallLegFactory mcuCallLegFactory;
		private readonly ILoggerFactory loggerFactory;
		private readonly IMiniReactor reactor;
		private readonly Util.IActionDelegateWrapper delegateWrapper;
		private readonly IMcuApiHandler mcuApiHandler;
		private readonly ICertificateValidator serverCertValidator;
		/// <summary>
		/// Set only inside reactor.Run in StopAsync. It tells CallLeg_Inactive that an emptied
		/// callLegs set must complete the shutdown wait.
		/// </summary>
		private bool isDying = false;

		public CallingService(
			McuConfig mcuConfig,
			IGatewayCallControl callControl,
			IMcuApiHandlerFactory mcuApiHandlerFactory,
			WebStartup<McuApiController> webStartup,
			IX509ChainEngineFactory certificateChainEngineFactory,
			ICertificateValidatorFactory certificateValidatorFactory,
			IMcuCallLegFactory mcuCallLegFactory,
			ILoggerFactory loggerFactory,
			IMiniReactor reactor,
			ILogger logger)
		{
			this.certificateValidatorFactory = certificateValidatorFactory;
			this.callControl = callControl;
			this.mcuCallLegFactory = mcuCallLegFactory;
			this.loggerFactory = loggerFactory;
			this.reactor = reactor;
			this.Logger = logger;
			// The wrapper is built over reactor.Run, so the handlers wrapped by it below are
			// handed to the reactor to run.
			this.delegateWrapper = new ActionDelegateWrapper(reactor.Run);

			var certAuthConfig = new CertAuthConfig(
				mcuConfig.McuFqdns,
				mcuConfig.EnableCertAuth,
				mcuConfig.VerifyCertUsage,
				mcuConfig.CheckCertificateRevocation);
			var serverCertChainEngine = certificateChainEngineFactory.CreateCertificateChainEngine(true);
			// This validator checks the server certificates the MCU presents to outgoing HTTPS
			// requests, through the callback set in CreateMcuCallHttpMessageHandler. It is
			// released in Dispose.
			this.serverCertValidator = certificateValidatorFactory.Create(certAuthConfig, serverCertChainEngine, false);
			// The handler gets the local public address and HTTPS port, and it gets
			// CreateMcuCallHttpMessageHandler as the factory for its outgoing HTTP message
			// handlers.
			this.mcuApiHandler = mcuApiHandlerFactory.Create(
				mcuConfig.LocalPublicIpAddress.ToString(),
				mcuConfig.LocalHttpsPort,
				this.CreateMcuCallHttpMessageHandler);

			// Registers this same handler instance as the incoming request handler in the
			// WebStartup<McuApiController> service collection. McuAccessPointService also passes
			// that type to its HTTPS server. The logging set up here redacts tokens, token headers
			// and crypto keys.
			webStartup.ConfigureServices(services =>
				{
					services.AddSingleton<McuApi.IIncomingMcuApiHttpRequestHandler>(this.mcuApiHandler);
				})
				.ConfigureLogging(
					this.GetType().Namespace,
					new LoggingRedactor(
						LoggingRedactor.FindToken,
						LoggingRedactor.FindTokenHeader,
						LoggingRedactor.FindCryptoKeys
						)
				);
		}

		public string ServiceName => null;

		private ILogger Logger { get; }

		public Task InitAsync()
		{
			this.mcuApiHandler.Resolve += this.OnResolveAsync;
			this.mcuApiHandler.IncomingCall += this.delegateWrapper.Wrap<object, IncomingCallEventArgs>(this.OnIncomingCall).Invoke;
			this.callControl.RegisterCallHandler(CallProtocol.QuabelixInfinityGatewayCall, this);

			return Task.CompletedTask;
		}

		public Task StartAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// The count is logged before shutdown is moved onto the reactor. From then on, only the
		/// reactor touches isDying, the subscriptions and the leg set.
		/// </summary>
		public async Task StopAsync()
		{
			this.Logger
				.Info()
				.Message("Stop")
				.Add("NumCallLegs", this.callLegs.Count)
				.Write();

			this.reactor.Run(() =>
			{
				this.isDying = true;
				this.mcuApiHandler.Resolve -= this.OnResolveAsync;
				this.mcuApiHandler.IncomingCall -= this.delegateWrapper.Wrap<object, IncomingCallEventArgs>(this.OnIncomingCall).Invoke;

				// With no open legs, no Inactive event will arrive to complete the wait, so the
				// wait is completed here.
				if (this.callLegs.Count > 0)
				{
					var disconnectReason = new DisconnectReason<DisconnectInfo>(
						"Process is shutting down",
						null);

					// Each leg is only asked to disconnect here. Completion then depends on
					// CallLeg_Inactive removing the legs one by one.
					foreach (IInternalMcuCallLeg callLeg in this.callLegs)
					{
						callLeg.Disconnect(disconnectReason);
					}
				}
				else
				{
					this.callLegsDisposedTcs.SetResult(true);
				}
			});

			this.Logger
				.Info()
				.Message("Waiting for all call legs to become inactive")
				.Write();

			await this.callLegsDisposedTcs.Task.ConfigureAwait(false);

			this.Logger
				.Info()
				.Message("All call legs have been disposed")
				.Write();
		}

		/// <summary>
		/// Both target-address methods throw NotSupportedException. Through them, this handler
		/// never looks up targets and never creates callee legs.
		/// </summary>
		public Task<bool> LookupCallTargetAddressAsync(CallProtocol targetProtocol, string targetAddress)
		{
			throw new NotSupportedException();
		}

		public Task<ICalleeLeg> CreateCallLegForTargetAddressAsync(CallInfo callInfo)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the server certificate validator to the factory that created it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.certificateValidatorFactory.Release(this.serverCertValidator);
			}
		}

		/// <summary>
		/// "teams_user" maps to a peer-to-peer call. Any other value, including "teams_conference",
		/// an unknown string or null, goes to TeamsMeeting.
		/// </summary>
		private static CallProtocol GetCallProtocol(string callDeviceType)
		{
			switch (callDeviceType)
			{
				case "teams_user":
					return CallProtocol.TeamsPeerToPeerCall;

				case "teams_conference":
				default:
					return CallProtocol.TeamsMeeting;
			}
		}

		/// <summary>
		/// Builds "shortkey@tenant" and asks call control whether that TeamsMeeting target exists.
		/// For example, short key 1234 and tenant abc give "1234@abc".
		/// </summary>
		private async Task<bool> OnResolveAsync(object sender, ResolveEventArgs e)
		{
			string targetAddress = string.Format(CultureInfo.InvariantCulture, "{0}@{1}", e.VtcShortKey, e.TenantId);
			bool lookupSucceeded = await this.callControl.LookupCallTargetAsync(CallProtocol.TeamsMeeting, targetAddress).ConfigureAwait(false);

			return lookupSucceeded;
		}

		/// <summary>
		/// The handler is async void, so PlaceCallAsync exceptions are caught and logged as fatal
		/// here and go no further.
		/// </summary>
		private async void OnIncomingCall(object sender, IncomingCallEventArgs e)
		{
			var correlationContext = new CorrelationContext();
			correlationContext.AddCorrelationId(e.IncomingCallData.ParticipantUuid);

			IInternalMcuCallLeg callLeg = this.mcuCallLegFactory.Create(e.Call, e.IncomingCallData.Media, correlationContext);
			// If the remote display name is null or empty, the remote alias is used as the display
			// name.
			string displayName = string.IsNullOrEmpty(e.IncomingCallData.RemoteDisplayName) ? e.IncomingCallData.RemoteAlias : e.IncomingCallData.RemoteDisplayName;
			// The target is "localAlias@tenant", the same format OnResolveAsync checks.
			string targetAddress = string.Format(CultureInfo.InvariantCulture, "{0}@{1}", e.IncomingCallData.LocalAlias, e.IncomingCallData.TenantId);
			var callInfo = new CallInfo(
				CallProtocol.QuabelixInfinityGatewayCall,
				e.IncomingCallData.RemoteAlias,
				displayName,
				e.IncomingCallData.TreatAsTrusted,
				GetCallProtocol(e.IncomingCallData.CalledDeviceType),
				targetAddress,
				correlationContext);
			// The second argument is the number of video SSRCs the MCU offered.
			var mediaOffer = new MediaOffer(
				MaxVideoInputSimulcastStreams,
				e.IncomingCallData.Media.Video.Ssrcs.Count,
				MaxPresentationInputSimulcastStreams,
				e.IncomingCallData.Media.Video.Is1080pAllowed(),
				e.IncomingCallData.EnableStudioSound);

			// The leg is subscribed and tracked before the call is placed, so StopAsync can
			// disconnect it while placement is still in progress.
			callLeg.Inactive += this.delegateWrapper.Wrap<object, EventArgs>(this.CallLeg_Inactive).Invoke;
			this.callLegs.Add(callLeg);

			try
			{
				await this.callControl.PlaceCallAsync(callLeg, callInfo, MediaProtocol.PmxRtp, mediaOffer).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				this.Logger
					.Fatal()
					.Message("PlaceCallAsync returned exception")
					.Exception(ex)
					.SetCorrelationContext(correlationContext)
					.Write();
			}
		}

		/// <summary>
		/// The chain is a logging handler with redaction, wrapping an HttpClientHandler. That inner
		/// handler uses manual client-certificate selection and judges the MCU's server certificate
		/// only through serverCertValidator.
		/// </summary>
		private HttpMessageHandler CreateMcuCallHttpMessageHandler()
		{
			ILogger handlerLogger = this.loggerFactory.Create(string.Join(".", this.GetType().Namespace, "LoggingMessageHandler"));
			var loggingRedactor = new LoggingRedactor(
				LoggingRedactor.FindToken,
				LoggingRedactor.FindTokenHeader,
				LoggingRedactor.FindCryptoKeys
				);

			var handler = new HttpClientHandler()
				{
					ClientCertificateOptions = ClientCertificateOption.Manual,
					ServerCertificateCustomValidationCallback = (HttpRequestMessage _, X509Certificate2 cert, X509Chain certChain, SslPolicyErrors policyErrors) =>
					{
						return this.serverCertValidator.Validate(cert, certChain, policyErrors);
					}
				};

			return new LoggingMessageHandler(handlerLogger, loggingRedactor) { InnerHandler = handler };
		}

		/// <summary>
		/// Runs when a leg goes inactive. It unsubscribes, removes the leg from the set and returns
		/// it to the factory. If shutdown has begun and no legs remain, it completes the StopAsync
		/// wait.
		/// </summary>
		private void CallLeg_Inactive(object sender, EventArgs e)
		{
			var callLeg = (IInternalMcuCallLeg)sender;
			callLeg.Inactive -= this.delegateWrapper.Wrap<object, EventArgs>(this.CallLeg_Inactive).Invoke;

			this.callLegs.Remove(callLeg);
			this.mcuCallLegFactory.Release(callLeg);

			if (this.isDying && this.callLegs.Count == 0)
			{
				this.callLegsDisposedTcs.SetResult(true);
			}
		}
	}
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Quabelix.Gateway.Service;
using Quabelix.Gateway.Signalling.Mcu.Protocol;
using Quabelix.Gateway.Signalling.Mcu.Web;
using Quabelix.Logging;
using Quabelix.Util;
using Quabelix.Util.WebApi.Authentication;
using Quabelix.Util.WebApi.Logging;
using Quabelix.Web;
using Quabelix.Web.CastleWindsor;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading.Tasks.Dataflow;
using Quabelix.Gateway.Config;

namespace Quabelix.Gateway.Signalling.Mcu
{
    /// <summary>
    /// API Handler service. This service is based on the WebAPI functions exposed by the MCU.
    /// </summary>
    public sealed class ApiHandlerService : ThreadSafeDisposable, IService, IInternalApiHandler, IApiHandler
    {
        /// <summary>
        /// Stays a no-op logger until the constructor assigns the injected one, so nothing logged
        /// before that point can hit a null reference.
        /// </summary>
        private ILogger Logger { get; } = NullLogger.Instance;

        public ApiHandlerService
        (
            McuConfig mcuConfig,
            IApiCallFactory apiCallFactory,
            IWebHostFactory webServerFactory,
            WebStartup<McuApiController> webStartup,
            Security.Cryptography.X509Certificates.IX509ChainEngineFactory certificateChainEngineFactory,
            ICertificateValidatorFactory certificateValidatorFactory,
            ILogger logger
        )
        {
            // Only the config is null-checked; every later step reads from it, so a null here
            // would fail partway through construction instead.
            this.mcuConfig = mcuConfig ?? throw new ArgumentNullException(nameof(mcuConfig));
            this.apiCallFactory = apiCallFactory;
            this.certificateValidatorFactory = certificateValidatorFactory;

            Logger = logger;

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo
            (
                fileName: typeof(ApiHandlerService).Assembly.Location
            );
            connectorVersion = $"{fileVersionInfo.ProductVersion} ({fileVersionInfo.FileVersion})";

            CertAuthConfig certAuthConfig = new CertAuthConfig
            (
                certNameLocations: this.mcuConfig.McuFqdns,
                enableCertAuth: this.mcuConfig.EnableCertAuth,
                verifyCertUsage: this.mcuConfig.VerifyCertUsage,
                checkCertificateRevocation: this.mcuConfig.CheckCertificateRevocation
            );

            // One chain engine, built as a client engine, is shared by both validators below; only
            // the isClient flag passed to each validator differs.
            Security.Cryptography.X509Certificates.IX509ChainEngine certificateChainEngine = certificateChainEngineFactory.CreateCertificateChainEngine
            (
                isClient: true
            );

            // Checks certificates presented by the MCU when it connects to this listener.
            this.clientCertValidator = certificateValidatorFactory.Create
            (
                config: certAuthConfig,
                certificateChainEngine: certificateChainEngine,
                isClient: true
            );

            // Passed to each call so it can check the MCU's server certificate on outbound
            // requests.
            this.serverCertValidator = certificateValidatorFactory.Create
            (
                config: certAuthConfig,
                certificateChainEngine: certificateChainEngine,
                isClient: false
            );

            // Tokens, token headers and crypto keys appear in request bodies and headers; these
            // patterns keep them out of the web logs.
            LoggingRedactor loggingRedactor = new LoggingRedactor
            (
                new Regex[]
                {
                    LoggingRedactor.FindToken,
                    LoggingRedactor.FindTokenHeader,
                    LoggingRedactor.FindCryptoKeys
                }
            );
            webStartup.ConfigureLogging(
                namespacePrefix: GetType().Namespace,
                loggingRedactor: loggingRedactor);

            IPEndPoint endPoint = new IPEndPoint(
                address: this.mcuConfig.LocalListeningIpAddress,
                port: this.mcuConfig.LocalHttpsPort);

            this.webServer = webServerFactory.CreateHttpsServer
            (
                endPoint: endPoint,
                startup: webStartup,
                certificateThumbprint: this.mcuConfig.CertificateThumbprint,
                certificateValidator: this.clientCertValidator
            );
            // The block runs one item at a time by default, so IncomingCall handlers are raised in
            // arrival order and never overlap each other.
            this.incomingCallEventQueue = new ActionBlock<IncomingCallEventArgs>
            (
                item =>
                    {
                        // With no subscriber the event args are dropped, but the call stays in the
                        // map until it goes inactive.
                        try
                        {
                            IncomingCall?.Invoke(sender: this, e: item);
                        }
                        catch (Exception ex)
                        {
                            Logger.Info()
                                .Message("Incoming call handler failed")
                                .Add("Error", ex.ToString())
                                .Write();
                        }
                    }
            );
        }

        #region public events

        /// <summary>
        /// An incoming call has been received from the MCU.
        /// </summary>
        public event EventHandler<IncomingCallEventArgs>? IncomingCall;

        /// <summary>
        /// A directory lookup request.
        /// </summary>
        public event ResolveEventHandler? Resolve;

        #endregion

        #region IService impl

        public string ServiceName
        {
            get
            {
                // Note: Due to internal legacy reasons, this service is unnamed.
                return null;
            }
        }

        public Task StartAsync()
        {
            return this.webServer.StartAsync();
        }

        public Task StopAsync()
        {
            return this.webServer.StopAsync();
        }

        #endregion

        #region IInternalApiHandler impl

        async Task<CallingResult> IInternalApiHandler.IncomingCallAsync(IncomingCallData incomingData)
        {
            Logger.Info()
                .Message("Incoming Call")
                .Add("ParticipantUuid", incomingData.ParticipantUuid)
                .Add("RemoteAlias", incomingData.RemoteAlias)
                .Add("DisplayName", incomingData.RemoteDisplayName)
                .Add("SourceIsTrusted", incomingData.TreatAsTrusted)
                .Write();

            string callId = incomingData.ParticipantUuid;
            IInternalApiCall call = this.apiCallFactory.Create
            (
                nodeAddress: incomingData.NodeAddress,
                callId: callId,
                conferenceAlias: incomingData.ConferenceAlias,
                token: incomingData.Token,
                certificateValidator: this.serverCertValidator
            );

            // A duplicate participant UUID keeps the first call in the map, yet the new call is
            // still created, subscribed and raised to the host.
            if (!this.callMap.TryAdd(callId, call))
            {
                Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "Dup incoming call. callId:{0}", callId));
            }

            call.Inactive += OnCallInactive;
            IncomingCallEventArgs eventArgs = new IncomingCallEventArgs
            (
                call: call,
                incomingCallData: incomingData
            );

            // SendAsync only reports whether the queue accepted the item; the MCU is answered
            // before any handler has run.
            bool eventAccepted = await this.incomingCallEventQueue.SendAsync(eventArgs).ConfigureAwait(false);

            if (!eventAccepted)
            {
                return new CallingResult(false, null, this.connectorVersion);
            }

            IncomingCallResult result = new IncomingCallResult(Contact);

            return new CallingResult(true, result, this.connectorVersion);

        }

        CallingResult IInternalApiHandler.Ack(AckData ackData)
        {
            string participantUuid = ackData.ParticipantUuid;
            // Ack or events for an unknown or already removed call are answered with a failure
            // rather than an exception.
            if(!this.callMap.TryGetValue(participantUuid, out IInternalApiCall call))
            {
                return new CallingResult(false, null, this.connectorVersion);
            }
            
            call.Ack();
            return new CallingResult(true, null, this.connectorVersion);
        }

        CallingResult IInternalApiHandler.Events(EventData eventData)
        {
            string participantUuid = eventData.ParticipantUuid;
            if(!this.callMap.TryGetValue(participantUuid, out IInternalApiCall call))
            {
                return new CallingResult(false, null, this.connectorVersion);
            }
            
            call.Events(eventData.Events);
            return new CallingResult(true, null, this.connectorVersion);
        }

        async Task<ResolveResult> IInternalApiHandler.ResolveAsync(string tenantId, string vtcShortKey)
        {
            ResolveEventArgs eventArgs = new ResolveEventArgs(tenantId, vtcShortKey);
            // With no subscriber the lookup counts as failed; with several, only the last
            // handler's task is awaited.
            bool lookupSucceeded = await (Resolve?.Invoke(this, eventArgs) ?? Task.FromResult(false)).ConfigureAwait(false);

            if (lookupSucceeded)
            {
                // On success the short key itself is echoed back as the result.
                return new ResolveResult(true, result: vtcShortKey);
            }
            else
            {
                return new ResolveResult(false);
            }
        }

        #endregion

        #region Other impl

        /// <summary>
        /// Calls still held in the map are not released here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.webServer.Dispose();
                this.certificateValidatorFactory.Release(this.clientCertValidator);
                this.certificateValidatorFactory.Release(this.serverCertValidator);
            }
        }

        private void OnCallInactive(object sender, EventArgs e)
        {
            IInternalApiCall? call = (IInternalApiCall)sender;
            string callId = call.CallId;

            Logger.Debug()
                .Message("Call disconnected")
                .Add("id", callId)
                .Write();

            // Unsubscribing first stops a repeated Inactive from running this cleanup twice for
            // the same object.
            call.Inactive -= OnCallInactive;

            if (!((ICollection<KeyValuePair<string, IInternalApiCall>>)callMap).Remove(new KeyValuePair<string, IInternalApiCall>(callId, call)))
            {
                Debug.WriteLine("Dbg:{0}(): Remove failed. callId:{1}", nameof(OnCallInactive), callId);
            }

            // Released even when removal failed, so the factory always gets back every call it
            // handed out.
            this.apiCallFactory.Release(call);
        }


        /// <summary>
        /// Map from API Call ID to API call object.
        /// </summary>
        private readonly ConcurrentDictionary<string, IInternalApiCall> callMap = new ConcurrentDictionary<string, IInternalApiCall>();

        private readonly McuConfig mcuConfig;
        private readonly IApiCallFactory apiCallFactory;
        private readonly ICertificateValidatorFactory certificateValidatorFactory;
        private readonly IWebHost webServer;
        private readonly ICertificateValidator clientCertValidator;
        private readonly ICertificateValidator serverCertValidator;
        private readonly ActionBlock<IncomingCallEventArgs> incomingCallEventQueue;

        /// <summary>
        /// Uses the public address, not the listening one, because the MCU may reach this host
        /// through NAT.
        /// </summary>
        private string Contact => string.Format(CultureInfo.InvariantCulture, "{0}:{1}",
            this.mcuConfig.LocalPublicIpAddress, this.mcuConfig.LocalHttpsPort);
        private readonly string connectorVersion;

        #endregion
    }
}

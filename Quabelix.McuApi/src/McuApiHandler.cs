/*
 * Receives the MCU's HTTP API requests and routes them to per-call objects kept in a concurrent
 * map keyed by participant UUID. An incoming call is created through the call factory, registered
 * in the map and subscribed to for Inactive. It is then queued on an ActionBlock that raises
 * IncomingCall apart from the HTTP request. Ack and Events find the call by participant UUID and
 * forward to it. When a call goes inactive it is unsubscribed, removed from the map and released
 * to the factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Quabelix.Logging;
using Quabelix.McuApi.Protocol;

namespace Quabelix.McuApi
{
    /// <summary>
    /// API handler. This handler is based on the WebAPI functions exposed by the MCU.
    /// </summary>
    public sealed class McuApiHandler : IMcuApiHandler
    {
        /// <summary>
        /// Starts as the null logger; the constructor replaces it with the logger it is given.
        /// </summary>
        private ILogger Logger { get; } = NullLogger.Instance;

        public McuApiHandler
        (
            string localPublicIpAddress,
            int localHttpsPort,
            Func<HttpMessageHandler> createMessageHandler,
            IMcuCallFactory mcuCallFactory,
            ILogger logger
        )
        {
            this.localPublicIpAddress = localPublicIpAddress;
            this.localHttpsPort = localHttpsPort;
            this.createMessageHandler = createMessageHandler;
            this.mcuCallFactory = mcuCallFactory;

            Logger = logger;

            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo
            (
                fileName: typeof(McuApiHandler).Assembly.Location
            );
            // Read once from this assembly's file: the product version, then the file version in
            // parentheses. Every CallingResult carries it.
            connectorVersion = $"{fileVersionInfo.ProductVersion} ({fileVersionInfo.FileVersion})";

            // With default options the block runs one handler at a time, in arrival order, so
            // subscribers see incoming calls one by one. Handler exceptions are caught and logged
            // because a faulted block would decline every later call.
            this.incomingCallEventQueue = new ActionBlock<IncomingCallEventArgs>
            (
                item =>
                    {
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

        #region IIncomingMcuApiHttpRequestHandler impl

        public async Task<CallingResult<IncomingCallResult>> IncomingCallAsync(IncomingCallData incomingData)
        {
            Logger.Info()
                .Message("Incoming Call")
                .Add("ParticipantUuid", incomingData.ParticipantUuid)
                .Add("RemoteAlias", incomingData.RemoteAlias)
                .Add("DisplayName", incomingData.RemoteDisplayName)
                .Add("SourceIsTrusted", incomingData.TreatAsTrusted)
                .Write();

            // The participant UUID is the call id, and Ack and Events look calls up by that same
            // value.
            string callId = incomingData.ParticipantUuid;
            IInternalMcuCall call = this.mcuCallFactory.Create
            (
                nodeAddress: incomingData.NodeAddress,
                callId: callId,
                conf: incomingData.ConferenceAlias,
                token: incomingData.Token,
                messageHandler: this.createMessageHandler()
            );

            // If the id is already mapped, the existing entry stays and only a debug line is
            // written. The new call is still subscribed and announced.
            if (!this.callMap.TryAdd(callId, call))
            {
                Debug.WriteLine(string.Format(CultureInfo.InvariantCulture, "Dup incoming call. callId:{0}", callId));
            }

            // Subscribed before the event is queued, so a call that goes inactive at any later
            // point is still removed from the map and released.
            call.Inactive += OnCallInactive;
            IncomingCallEventArgs eventArgs = new IncomingCallEventArgs
            (
                call: call,
                incomingCallData: incomingData
            );

            // SendAsync returns false when the block declines the item, for example after it has
            // faulted. The MCU then gets a failed result with no contact.
            bool eventAccepted = await this.incomingCallEventQueue.SendAsync(eventArgs).ConfigureAwait(false);

            if (!eventAccepted)
            {
                return new CallingResult<IncomingCallResult>(false, null, this.connectorVersion);
            }

            IncomingCallResult result = new IncomingCallResult(Contact);

            return new CallingResult<IncomingCallResult>(true, result, this.connectorVersion);
        }

        public CallingResult<object> Ack(AckData ackData)
        {
            string participantUuid = ackData.ParticipantUuid;
            // Unknown UUIDs, including calls already removed after going inactive, produce a
            // failed result rather than an exception.
            if (!this.callMap.TryGetValue(participantUuid, out IInternalMcuCall call))
            {
                return new CallingResult<object>(false, null, this.connectorVersion);
            }

            call.Ack();
            return new CallingResult<object>(true, null, this.connectorVersion);
        }

        public CallingResult<object> Events(EventData eventData)
        {
            string participantUuid = eventData.ParticipantUuid;
            if (!this.callMap.TryGetValue(participantUuid, out IInternalMcuCall call))
            {
                return new CallingResult<object>(false, null, this.connectorVersion);
            }

            call.Events(eventData.Events);
            return new CallingResult<object>(true, null, this.connectorVersion);
        }

        public async Task<ResolveResult> ResolveAsync(string tenantId, string vtcShortKey)
        {
            ResolveEventArgs eventArgs = new ResolveEventArgs(tenantId, vtcShortKey);
            // With no subscriber the lookup counts as failed. With several subscribers, only the
            // task returned by the last one is awaited.
            bool lookupSucceeded = await (Resolve?.Invoke(this, eventArgs) ?? Task.FromResult(false)).ConfigureAwait(false);

            if (lookupSucceeded)
            {
                // On success, the short key itself is returned as the result.
                return new ResolveResult(true, result: vtcShortKey);
            }
            else
            {
                return new ResolveResult(false, null);
            }
        }

        #endregion

        #region Other impl

        private void OnCallInactive(object sender, EventArgs e)
        {
            IInternalMcuCall? call = (IInternalMcuCall)sender;
            string callId = call.CallId;

            Logger.Debug()
                .Message("Call disconnected")
                .Add("id", callId)
                .Write();

            // Unsubscribing first means a later Inactive from the same call does not run the
            // removal and release again.
            call.Inactive -= OnCallInactive;

            // Removes by key and value together, so an entry under the same id that holds a
            // different call object is left in place.
            if (!((ICollection<KeyValuePair<string, IInternalMcuCall>>)callMap).Remove(new KeyValuePair<string, IInternalMcuCall>(callId, call)))
            {
                Debug.WriteLine("Dbg:{0}(): Remove failed. callId:{1}", nameof(OnCallInactive), callId);
            }

            // The call is released even when the removal did not find it.
            this.mcuCallFactory.Release(call);
        }

        /// <summary>
        /// Map from API Call ID to API call object.
        /// </summary>
        private readonly ConcurrentDictionary<string, IInternalMcuCall> callMap = new ConcurrentDictionary<string, IInternalMcuCall>();

        private readonly string localPublicIpAddress;
        private readonly int localHttpsPort;
        private readonly Func<HttpMessageHandler> createMessageHandler;
        private readonly IMcuCallFactory mcuCallFactory;
        private readonly ActionBlock<IncomingCallEventArgs> incomingCallEventQueue;

        /// <summary>
        /// Joins the public address and HTTPS port as "address:port", for example a port of 443
        /// gives "address:443"; it is returned to the MCU with an accepted call.
        /// </summary>
        private string Contact => string.Format(CultureInfo.InvariantCulture, "{0}:{1}",
            this.localPublicIpAddress, this.localHttpsPort);
        private readonly string connectorVersion;

        #endregion
    }
}

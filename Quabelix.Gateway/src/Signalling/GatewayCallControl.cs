/*
 * Places gateway calls and tracks them until they end. PlaceCallAsync looks up a gateway call
 * factory by the call's (source, target) protocol pair and asks the request router to create the
 * underlying call. It then wraps that call in a gateway call and places it. While the call is
 * live, a background loop sends a start-call event and then heartbeat events. When the gateway
 * call raises Disconnected, it is removed and released through its factory, its heartbeat is
 * cancelled and a stop-call event is sent. Factories and protocol handlers must be registered
 * before a call is placed.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Calling;
using Quabelix.Calling.Exceptions;
using Quabelix.Events;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Service;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Logging;

namespace Quabelix.Gateway.Signalling
{
    public class GatewayCallControl : AbstractService, IGatewayCallControl, IGatewayCallControlStatus
    {
        private readonly IEventsManager eventsManager;
        
        private readonly ICallProtocolRequestRouter<ICallerLeg, ICalleeLeg, CallProtocol,
            CallInfo, IMediaEndpoint, MediaProtocol, MediaOffer, MediaAnswer, DisconnectInfo> requestRouter;

        /// <summary>
        /// Keyed by the ordered (source, target) pair. Tuple equality is structural, so a freshly
        /// built tuple with the same two protocols finds the entry.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<CallProtocol, CallProtocol>,
            IGatewayCallFactory<ICallerLeg, ICalleeLeg>> protocolPairGatewayCallFactories
                = new ConcurrentDictionary<Tuple<CallProtocol, CallProtocol>, IGatewayCallFactory<ICallerLeg, ICalleeLeg>>();

        /// <summary>
        /// Doubles as the registry of live calls. An entry exists from creation until
        /// OnCallDisconnected removes it, and its Count is the call count.
        /// </summary>
        private readonly ConcurrentDictionary<IGatewayCall<ICallerLeg, ICalleeLeg>, IGatewayCallFactory<ICallerLeg, ICalleeLeg>>
            callCleanUpData = new ConcurrentDictionary<IGatewayCall<ICallerLeg, ICalleeLeg>, IGatewayCallFactory<ICallerLeg, ICalleeLeg>>();

        /// <summary>
        /// Keyed by the primary correlation id string, so each id has at most one heartbeat loop at
        /// a time.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> callsCancellationTokenSources = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// The loop reads this on every iteration, so a change takes effect at the next wait of
        /// running loops.
        /// </summary>
        public TimeSpan HeartBeatInterval { get; set; } = TimeSpan.FromSeconds(3);

        public GatewayCallControl(
            ICallProtocolRequestRouterFactory<IMediaEndpoint, MediaProtocol, MediaOffer,
                MediaAnswer, DisconnectInfo> requestRouterFactory,
            ICallFactory<IMediaEndpoint, MediaProtocol, MediaOffer, MediaAnswer, 
                DisconnectInfo> callFactory,
            IMediaCallFactory mediaCallFactory,
            IEventsManager eventsManager,
            ILogger logger)
        {
            this.eventsManager = eventsManager;
            Logger = logger;

            // Built once per instance; every call and protocol handler goes through this single
            // router.
            requestRouter = requestRouterFactory.CreateCallProtocolRequestRouter<ICallerLeg, ICalleeLeg, CallProtocol, CallInfo>(
                callFactory,
                new MediaOfferAnswerConstraints(),
                mediaCallFactory,
                Logger);
        }

        private ILogger Logger { get; }

        public void RegisterCallHandler(CallProtocol protocol, ICallProtocolHandler callProtocolHandler)
        {
            requestRouter.RegisterCallProtocolHandler(protocol, callProtocolHandler);
        }

        public void RegisterCallFactoryForProtocolPair(Tuple<CallProtocol, CallProtocol> protocolPair, IGatewayCallFactory<ICallerLeg, ICalleeLeg> callFactory)
        {
            // TryAdd fails on a duplicate pair; the first registration stays and the caller gets
            // an ArgumentException.
            if (!protocolPairGatewayCallFactories.TryAdd(protocolPair, callFactory))
            {
                throw new ArgumentException($"Protocol pair {protocolPair} is already registered", nameof(protocolPair));
            }
        }

        public Task<bool> LookupCallTargetAsync(CallProtocol targetProtocol, string targetAddress)
        {
            return requestRouter.LookupCallTargetAsync(targetProtocol, targetAddress);
        }
        
        public async Task PlaceCallAsync(ICallerLeg callerLeg, CallInfo callInfo, MediaProtocol callerMediaProtocol, MediaOffer mediaOffer)
        {
            // For example, an Infinity gateway call dialling a Teams meeting yields the pair
            // (QuabelixInfinityGatewayCall, TeamsMeeting).
            var protocolPair = new Tuple<CallProtocol, CallProtocol>(callInfo.SourceProtocol, callInfo.TargetProtocol);

            if (!protocolPairGatewayCallFactories.TryGetValue(protocolPair, out var gatewayCallFactory))
            {
                string message = string.Format(CultureInfo.InvariantCulture, "Unable to find call type for protocols {0}", protocolPair);
                
                // The caller leg is rejected before throwing, so the leg learns of the failure as
                // well as this method's caller.
                callerLeg.CallRejected(
                    new DisconnectReason<DisconnectInfo>(message, null));

                throw new ArgumentException(message, nameof(callInfo));
            }

            ICall<ICallerLeg, ICalleeLeg, MediaProtocol, MediaOffer, DisconnectInfo> call;
            try
            {
                call = await requestRouter.CreateCallAsync(callerLeg, callInfo)
                    .ConfigureAwait(false);
            }
            catch (CreateCallLegException e)
            {
                // Leg-creation failures are only logged. The method returns normally without
                // tracking a call or rejecting the caller leg here.
                Logger.Error()
                    .Message("Failed to create callee leg")
                    .Exception(e)
                    .SetCorrelationContext(callInfo.CorrelationContext)
                    .Write();

                return;
            }

            IGatewayCall<ICallerLeg, ICalleeLeg> gatewayCall = gatewayCallFactory.Create(call, callInfo.CorrelationContext);
            // Subscribed and registered before PlaceCall, so a disconnect raised while placing the
            // call still finds the entry to clean up.
            gatewayCall.Disconnected += OnCallDisconnected;
            callCleanUpData[gatewayCall] = gatewayCallFactory;

            Logger.Info()
                .Message("Call created")
                .SetCorrelationContext(callInfo.CorrelationContext)
                .Write();

            call.PlaceCall(callerMediaProtocol, mediaOffer);

            // Awaits only the start-call event and the launch of the loop; the heartbeat itself
            // keeps running after this returns.
            await StartHeartbeatRoutineAsync(callInfo).ConfigureAwait(false);

            // OnCallDisconnected may already have run while the start event was awaited. Its
            // cancel then found no token source yet, so the loop just started is stopped here
            // instead.
            if (!callCleanUpData.ContainsKey(gatewayCall))
            {
                CancelHeartbeatRoutine(gatewayCall);
            }
        }

        public int GetNumberOfCalls()
        {
            return callCleanUpData.Count;
        }

        /// <summary>
        /// Must be void to match the event signature. Only the stop-event send is guarded, and
        /// cleanup runs before it so a send failure cannot skip it.
        /// </summary>
        private async void OnCallDisconnected(object sender, EventArgs e)
        {
            var gatewayCall = (IGatewayCall<ICallerLeg, ICalleeLeg>)sender;

            Logger.Info()
                .Message("All call legs disconnected, disposing")
                .SetCorrelationContext(gatewayCall.CorrelationContext)
                .Write();
        
            // If the entry is already gone, the factory comes back null and the ?. below skips
            // Release.
            bool removed = callCleanUpData.TryRemove(gatewayCall, out var gatewayCallFactory);

            gatewayCall.Disconnected -= OnCallDisconnected;
            gatewayCallFactory?.Release(gatewayCall);

            CancelHeartbeatRoutine(gatewayCall);
            
            try
            {
                await eventsManager.SendStopCallEventAsync(gatewayCall.CorrelationContext.PrimaryCorrelationId.ToString()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
        }

        private async Task StartHeartbeatRoutineAsync(CallInfo callInfo)
        {
            // Fractional seconds since the Unix epoch; the same value goes with the start event
            // and with every heartbeat.
            double originalCallStartTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            string callIdentifier = callInfo.CorrelationContext.PrimaryCorrelationId.ToString();
        
            await eventsManager.SendStartCallEventAsync(callIdentifier, callInfo.SourceAddress, callInfo.TargetAddress, originalCallStartTime)
                .ConfigureAwait(false);
        
            var cancellationTokenSource = new CancellationTokenSource();
        
            // TryAdd fails when this correlation id already has a heartbeat; then only a log entry
            // is written and no second loop starts.
            if (callsCancellationTokenSources.TryAdd(callIdentifier, cancellationTokenSource))
            {
                // Not awaited, so the loop runs independently of PlaceCallAsync. With an async
                // lambda, StartNew's outer task completes at the lambda's first await.
                Task.Factory
                    .StartNew(async () =>
                    {
                        Logger.Info()
                            .Message("Call " + callIdentifier + " HeartBeat task was started.")
                            .Write();
                    
                        try
                        {
                            // A heartbeat is sent first, then the wait, so one heartbeat goes out
                            // immediately after the start event.
                            while (!cancellationTokenSource.Token.IsCancellationRequested)
                            {
                                await eventsManager.SendCallHeartBeatEventAsync(callIdentifier, callInfo.SourceAddress, callInfo.TargetAddress, originalCallStartTime)
                                    .ConfigureAwait(false);

                                // Passing the token makes cancellation end the wait at once by
                                // throwing TaskCanceledException.
                                await Task.Delay(HeartBeatInterval, cancellationTokenSource.Token).ConfigureAwait(false);
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // The normal way the loop ends, after CancelHeartbeatRoutine cancels
                            // the token.
                            Logger.Info()
                                .Message("Call " + callIdentifier + " HeartBeat task was properly cancelled.")
                                .Write();
                        }
                        catch (Exception e)
                        {
                            // Any other failure, such as a heartbeat send throwing, ends the loop
                            // for good with a warning; nothing restarts it.
                            Logger.Warn(e);
                        }
                        
                    }, cancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            else
            {
                Logger.Info()
                    .Message("Can't start heartbeat routine for call " + callIdentifier)
                    .SetCorrelationContext(callInfo.CorrelationContext)
                    .Write();
            }
        }
        
        private void CancelHeartbeatRoutine(IGatewayCall<ICallerLeg, ICalleeLeg> gatewayCall)
        {
            // Removing first means only one caller obtains the source. Later calls for the same id
            // get null and do nothing.
            callsCancellationTokenSources.TryRemove(
                gatewayCall.CorrelationContext.PrimaryCorrelationId.ToString(),
                out CancellationTokenSource canToken);
            
            // Cancel comes before Dispose so the waiting loop is woken before the source is
            // released.
            canToken?.Cancel();
            canToken?.Dispose();
        }
    }
}

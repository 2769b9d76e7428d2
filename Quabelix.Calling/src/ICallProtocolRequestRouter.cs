/*
 * Routes call requests by protocol. Handlers are registered per protocol value, lookups go to the
 * target protocol's handler, and CreateCallAsync builds the callee leg through a handler before
 * returning the assembled call.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Calling
{
    public interface ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo>
        where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        where TCallProtocol : Enum
        where TCallInfo : ICallInfo<TCallProtocol>
    {
        /// <summary>
        /// In CallProtocolRequestRouter, registering a second handler for the same protocol throws
        /// ArgumentException.
        /// </summary>
        void RegisterCallProtocolHandler(TCallProtocol protocol, ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo> callProtocolHandler);

        Task<bool> LookupCallTargetAsync(TCallProtocol targetProtocol, string targetAddress);

        Task<ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo>> CreateCallAsync(TCallerLeg callerLeg, TCallInfo callInfo);
    }
}

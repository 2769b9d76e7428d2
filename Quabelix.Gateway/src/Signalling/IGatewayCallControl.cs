/*
 * Call routing setup and entry point. Handlers are registered per CallProtocol, and call factories
 * per ordered caller and callee protocol pair. A target can be checked by protocol and address.
 * PlaceCallAsync starts a call from a caller leg with its call info, media protocol and media
 * offer.
 */
using System;
using System.Threading.Tasks;

using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling
{
    public interface IGatewayCallControl
    {
        void RegisterCallHandler(CallProtocol protocol, ICallProtocolHandler callProtocolHandler);

        void RegisterCallFactoryForProtocolPair(
            Tuple<CallProtocol, CallProtocol> protocolPair,
            IGatewayCallFactory<ICallerLeg, ICalleeLeg> callFactory);

        Task<bool> LookupCallTargetAsync(CallProtocol targetProtocol, string targetAddress);

        Task PlaceCallAsync(
            ICallerLeg callerLeg,
            CallInfo callInfo,
            MediaProtocol callerMediaProtocol,
            MediaOffer mediaOffer);
    }
}

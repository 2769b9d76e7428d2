/*
 * Contract for a router that keeps one handler per protocol value. It forwards target lookups to
 * the handler for the target protocol. For new calls, it builds the callee leg through the target
 * handler and joins it with the caller leg into an ICall.
 */
namespace Quabelix.Calling
{
	using System;
	using System.Threading.Tasks;

	public interface ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCallerLeg : ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
		where TCallProtocol : Enum
		where TCallInfo : ICallInfo<TCallProtocol>
	{
		void RegisterCallProtocolHandler(
			TCallProtocol protocol,
			ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> callProtocolHandler);

		/// <summary>
		/// Asks whether an address is reachable under the given protocol by delegating to that
		/// protocol's handler.
		/// </summary>
		Task<bool> LookupCallTargetAsync(TCallProtocol targetProtocol, string targetAddress);

		Task<ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer>> CreateCallAsync(TCallerLeg callerLeg, TCallInfo callInfo);
	}
}

/*
 * Caller side of a call: it is told whether the callee answered or the call was rejected.
 */
namespace Quabelix.Calling
{
	using System;

	public interface ICallerLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : ICallLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		event EventHandler<EventArgs> CallConnectedAck;

		void CallAnswered(TCallAnswer callAnswer);

		void CallRejected();
	}
}

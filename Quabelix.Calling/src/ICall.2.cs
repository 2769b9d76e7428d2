/*
 * Interface for a call that pairs a caller leg with a callee leg: it places the call from the
 * caller's media config and offer, and raises events as it disconnects.
 */
namespace Quabelix.Calling
{
	using System;

	public interface ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer> : IDisposable
	{
		event EventHandler<EventArgs> DisconnectInitiated;

		event EventHandler<EventArgs> CallLegsDisconnected;

		TCallerLeg CallerLeg { get; }
		TCalleeLeg CalleeLeg { get; }

		void PlaceCall(TMediaEndpointConfig callerMediaEndpointConfig, TCallOffer callOffer);

		void Disconnect();
	}
}

namespace Quabelix.Gateway.Signalling
{
	using System;

	using Quabelix.Gateway.Media.Pmx;

	/// <summary>
	/// Connects the call legs of a <see cref="ICallerLeg" /> and <see cref="ICalleeLeg" /> for a single, end-to-end call.
	/// </summary>
	public interface IGatewayCallConnector : IDisposable
	{
		/// <summary>
		/// Raised when disconnection of the connector begins.
		/// </summary>
		event EventHandler<EventArgs> DisconnectInitiated;
		/// <summary>
		/// Raised once both call legs have been disconnected.
		/// </summary>
		event EventHandler<EventArgs> CallLegsDisconnected;
		
		/// <summary>
		/// Invoked by a <see cref="ICallerLeg" /> to place a call.
		/// </summary>
		/// <param name="mediaOffer">media offer is sender media connection information</param>
		void PlaceCall(MediaProtocol callerMediaProtocol, MediaOffer mediaOffer);

		/// <summary>
		/// Invoked to disconnect the call connector.
		/// </summary>
		void Disconnect();
	}
}

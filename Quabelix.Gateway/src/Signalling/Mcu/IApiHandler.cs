namespace Quabelix.Gateway.Signalling.Mcu
{
	using System;

	/// <summary>
	/// Handles IVR and API requests from nodes.
	/// </summary>
	public interface IApiHandler
	{
		/// <summary>
		/// Fired when the API server receives a new incoming call.
		/// Contents of the incoming call event include the "alias" used to access the IVR.
		/// </summary>
		event EventHandler<IncomingCallEventArgs> IncomingCall;
		
		/// <summary>
		/// Invoked when the server wants to resolve the (tenant, short_key) pair to a conference name.
		/// </summary>
		event ResolveEventHandler Resolve;
	}
}

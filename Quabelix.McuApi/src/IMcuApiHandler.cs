namespace Quabelix.McuApi
{
	using System;

	/// <summary>
	/// Handles API requests from nodes.
	/// </summary>
	public interface IMcuApiHandler : IIncomingMcuApiHttpRequestHandler
	{
		/// <summary>
		/// Fired when the API server receives a new incoming call.
		/// </summary>
		event EventHandler<IncomingCallEventArgs> IncomingCall;

		/// <summary>
		/// Invoked when the server wants to resolve the (tenant, short_key) pair to a conference name.
		/// </summary>
		event ResolveEventHandler Resolve;
	}
}

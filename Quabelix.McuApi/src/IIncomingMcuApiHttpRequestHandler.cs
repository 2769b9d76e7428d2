namespace Quabelix.McuApi
{
	using System.Threading.Tasks;

	using Protocol;

	/// <summary>
	/// Handler for resolving a tenant and short key; the returned task's value reports whether the
	/// lookup was handled.
	/// </summary>
	public delegate Task<bool> ResolveEventHandler(object sender, ResolveEventArgs e);

	/// <summary>
	/// The requests the MCU sends to the gateway's HTTP API.
	/// </summary>
	public interface IIncomingMcuApiHttpRequestHandler
	{
		/// <summary>
		/// Gets invoked when a new incoming call has arrived.
		/// </summary>
		Task<CallingResult<IncomingCallResult>> IncomingCallAsync(IncomingCallData incomingData);

		/// <summary>
		/// Gets invoked when the sender has acknowledged the API call out-of-band notification channel has been established.
		/// </summary>
		/// <param name="ackData">acknowledgement data</param>
		CallingResult<object> Ack(AckData ackData);

		/// <summary>
		/// Gets invoked when an events have arrived from the sender.
		/// </summary>
		/// <param name="eventData">events data</param>
		CallingResult<object> Events(EventData eventData);

		/// <summary>
		/// Resolves a tenant ID and short key pair to a conference, wrapping the outcome in a
		/// ResolveResult.
		/// </summary>
		Task<ResolveResult> ResolveAsync(string tenantId, string vtcShortKey);
	}
}

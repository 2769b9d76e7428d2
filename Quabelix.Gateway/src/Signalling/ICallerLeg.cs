namespace Quabelix.Gateway.Signalling
{
	using System;

	/// <summary>
	/// Represents the information about the leg of the connection to the caller.
	/// </summary>
	public interface ICallerLeg : ICallLeg
	{
		/// <summary>
		/// Fired when the call connection has been fully acknowledged.
		/// </summary>
		event EventHandler<EventArgs> CallConnectedAck;

		/// <summary>
		/// Notifies the caller that the call has been answered.
		/// </summary>
		/// <param name="mediaAnswer">receiver media connection information</param>
		void CallAnswered(MediaAnswer mediaAnswer);

		/// <summary>
		/// Notifies the caller that the call placement attempt has failed.
		/// </summary>
		void CallRejected();
	}
}

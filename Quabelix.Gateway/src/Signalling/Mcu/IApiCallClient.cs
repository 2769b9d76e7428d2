namespace Quabelix.Gateway.Signalling.Mcu
{
	using System;
	using System.Threading.Tasks;

	using Protocol;

	/// <summary>
	/// External API client context created when a new Api call is initiated.
	/// </summary>
	public interface IApiCallClient
	{
		/// <summary>
		/// Fired when the roster has updated for the call.
		/// </summary>
		event EventHandler<RosterUpdatedEventArgs> RosterUpdated;

		/// <summary>
		/// Fired when the Teams call is disconnected.
		/// </summary>
		event EventHandler<EventArgs> Disconnected;

		/// <summary>
		/// Used to accept an incoming call.
		/// </summary>
		/// <param name="localMedia">local media information</param>
		/// <exception cref="EventRequestFailedException">
		/// Thrown if the current state of the call does not support sending
		/// the accept event to the media proxy
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// Thrown if <paramref name="localMedia" /> is null
		/// </exception>
		void Accept(MediaData localMedia);

		/// <summary>
		/// Sends a roster update.
		/// </summary>
		/// <param name="rosterUpdate">roster update data</param>
		/// <exception cref="EventRequestFailedException">
		/// Thrown if the current state of the call does not support sending
		/// the roster update event to the media proxy
		/// </exception>
		/// <exception cref="ArgumentNullException">
		/// Thrown if <paramref name="rosterUpdate" /> is null
		/// </exception>
		void SendRosterUpdate(RosterUpdate rosterUpdate);

		/// <summary>
		/// Sends a recording state update.
		/// </summary>
		/// <param name="isRecorded">whether the meeting is being recorded or not</param>
		/// <exception cref="EventRequestFailedException">
		/// Thrown if the current state of the call does not support sending
		/// the recording state event to the media proxy
		/// </exception>
		void SendRecordingStateUpdate(bool isRecorded);

		/// <summary>
		/// Rejects the incoming call attempt.
		/// </summary>
		Task RejectAsync();

		/// <summary>
		/// Disconnects the client call.
		/// </summary>
		Task DisconnectAsync();
	}
}

namespace Quabelix.Gateway.Signalling.Mcu
{
	using System;
	using System.Threading.Tasks;

	using Protocol;

	/// <summary>
	/// External API call object created when a new incoming call is initiated.
	/// </summary>
	public interface IApiCall
	{
		/// <summary>
		/// Fired when the Teams call is connected.
		/// </summary>
		event EventHandler<EventArgs> Connected;

		/// <summary>
		/// Fired when the Teams call is disconnected.
		/// </summary>
		event EventHandler<EventArgs> Disconnected;

		/// <summary>
		/// Fired when a presentation has started for the call.
		/// </summary>
		event EventHandler<EventArgs> PresentationStart;

		/// <summary>
		/// Fired when a presentation has stopped for the call.
		/// </summary>
		event EventHandler<EventArgs> PresentationStop;

		/// <summary>
		/// Fired when the roster has updated for the call.
		/// </summary>
		event EventHandler<RosterUpdatedEventArgs> RosterUpdated;

		/// <summary>
		/// Gets a point-of-view ID for the call.
		/// </summary>
		string CallId { get; }

		/// <summary>
		/// Used to accept an incoming call.
		/// </summary>
		/// <param name="localMedia">local media</param>
		void Accept(MediaData localMedia);

		/// <summary>
		/// Sends a roster update.
		/// </summary>
		/// <param name="rosterUpdate">roster update data</param>
		void SendRosterUpdate(RosterUpdate rosterUpdate);

		/// <summary>
		/// Sends a recording state update.
		/// </summary>
		/// <param name="isRecorded">whether the meeting is being recorded or not</param>
		void SendRecordingStateUpdate(bool isRecorded);

		/// <summary>
		/// Used to reject the call.
		/// </summary>
		Task RejectAsync();

		/// <summary>
		/// Used to disconnect the call.
		/// </summary>
		Task DisconnectAsync();
	}
}

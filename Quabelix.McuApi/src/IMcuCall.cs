namespace Quabelix.McuApi
{
	using System;
	using System.Threading.Tasks;

	using Protocol;

	/// <summary>
	/// External API call object created when a new incoming call is initiated.
	/// </summary>
	public interface IMcuCall
	{
		/// <summary>
		/// Fired when the MCU has acknowledged the accepted call.
		/// </summary>
		event EventHandler<EventArgs> Connected;

		/// <summary>
		/// Fired when the call is disconnected.
		/// </summary>
		event EventHandler<McuCallDisconnectedEventArgs> Disconnected;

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
		/// Sends a lobby state update.
		/// </summary>
		/// <param name="isInLobby">whether the call is in the lobby or not</param>
		void SendLobbyStateUpdate(bool isInLobby);

		/// <summary>
		/// Sends a transcription state update.
		/// </summary>
		/// <param name="isTranscribing">whether the meeting is being transcribed or not</param>
		void SendTranscriptionStateUpdate(bool isTranscribing);

		/// <summary>
		/// Used to disconnect the call; a call that was never accepted is rejected instead.
		/// </summary>
		/// <param name="reason">the reason, passed on in <see cref="Disconnected"/></param>
		Task DisconnectAsync(string reason);
	}
}

namespace Quabelix.Gateway.Signalling
{
	using System;

	using Quabelix.Gateway.Media.Pmx;

	/// <summary>
	/// Represents the information about one leg of a call.
	/// </summary>
	public interface ICallLeg
	{
		/// <summary>
		/// Fired when the media endpoint is configured and when it is ready to receive media (<see cref="MediaEndpointReadyToReceive" />).
		/// </summary>
		event EventHandler<EventArgs> MediaEndpointConfigured;

		/// <summary>
		/// Fired when a call is disconnecting requested by the other leg of the call.
		/// </summary>
		event EventHandler<EventArgs> Disconnecting;

		/// <summary>
		/// Fired when a call has been disconnected requested by the other leg of the call.
		/// </summary>
		event EventHandler<EventArgs> Disconnected;

		/// <summary>
		/// Configures the media endpoint for this call.
		/// </summary>
		/// <param name="mediaEndpoint">media endpoint to configure</param>
		void ConfigureMediaEndpoint(IMediaEndpoint mediaEndpoint);

		/// <summary>
		/// Invoked when the Media Endpoint is ready to receive media.
		/// </summary>
		void MediaEndpointReadyToReceive();

		/// <summary>
		/// Invoked when the call has been locally disconnected.
		/// </summary>
		void Disconnect();
	}
}

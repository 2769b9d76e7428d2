namespace Quabelix.Gateway.Signalling.Mcu
{
	using System;
	using System.Collections.Generic;

	using Protocol;

	/// <summary>
	/// Interfaces to the <see cref="ApiCall" /> class.
	/// </summary>
	public interface IInternalApiCall : IApiCall
	{
		/// <summary>
		/// Fired when the first call to <see cref="IInternalApiCall.Ack" /> method is invoked.
		/// </summary>
		event EventHandler<EventArgs> Inactive;

		/// <summary>
		/// Invoked to acknowledge the API call out-of-band notification channel has been established.
		/// </summary>
		void Ack();

		/// <summary>
		/// Gets invoked when an event arrives from the node server.
		/// </summary>
		/// <param name="events">list of events</param>
		void Events(List<object> events);
	}
}

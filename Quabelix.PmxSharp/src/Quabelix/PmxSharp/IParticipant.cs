using System;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// A media participant; disposing it removes all its sessions.
	/// </summary>
	public interface IParticipant : IDisposable
	{
		IRtpSession CreateRtpSession();

		IDataSession CreateDataSession();

		void SetMaxTxKbps(int maxTxKbps);
	}
}

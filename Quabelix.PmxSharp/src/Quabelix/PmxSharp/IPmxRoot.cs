using System;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// One native media engine instance; disposing it removes every participant it created.
	/// </summary>
	public interface IPmxRoot : IDisposable
	{
		/// <summary>
		/// Creates a participant, the owner of media sessions.
		/// </summary>
		IParticipant CreateParticipant();
	}
}

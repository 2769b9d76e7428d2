using System;

namespace Quabelix.PmxSharp
{
	public interface IInput : IInputHandle, IDisposable
	{
		void EnableStudioSound(bool enable);

		void DisableVad(bool disable);

		void SetParsedPerfectStream(bool enable);

		/// <summary>
		/// With true, encoded video passes through undecoded.
		/// </summary>
		void DisableDecoder(bool disable);
	}
}

using System;

namespace Quabelix.PmxSharp
{
	public interface IDataInput : IInput
	{
		/// <summary>
		/// Raised, on an engine thread, when a receiver of this input's media asks for a key unit.
		/// </summary>
		event EventHandler<EventArgs> KeyUnitRequest;

		/// <summary>
		/// Pushes one buffer with its caps and the tags of the participants it comes from.
		/// </summary>
		void PushData(byte[] data, string caps, uint[] tags = null);
	}
}

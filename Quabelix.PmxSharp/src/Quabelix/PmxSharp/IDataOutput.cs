using System;

namespace Quabelix.PmxSharp
{
	public interface IDataOutput : IOutput
	{
		/// <summary>
		/// Raised, on an engine thread, for each buffer; its data is valid only during the call.
		/// </summary>
		event EventHandler<DataReceivedEventArgs> DataReceived;

		/// <summary>
		/// Asks the source of the connected input for a key unit.
		/// </summary>
		void RequestKeyUnit();
	}
}

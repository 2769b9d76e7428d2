/*
 * A data session: inputs the application pushes buffers into and outputs that hand buffers to it,
 * each described by its caps.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Each endpoint is created natively from a caps string under the root's API lock, wrapped with
	/// the root and the returned id, and registered with the base session. The session's own
	/// removal method is passed as the disposing callback, so disposing the endpoint unregisters it
	/// from this session.
	/// </summary>
	internal class DataSession : BaseSession, IDataSession
	{
		public DataSession(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
			: base(participant, handle, disposingCallback)
		{ }

		public IDataInput AddInput(string caps)
		{
			this.AssertNotDisposed();
			uint inputId = this.SynchronizeApiCall(() => NativeMethods.pmx_data_session_add_input(this.Handle, caps));
			var input = new DataInput(this.Participant.PmxRoot, inputId, this.RemoveInput);
			this.AddInput(input);
			return input;
		}

		public IDataOutput AddOutput(string caps)
		{
			this.AssertNotDisposed();
			uint outputId = this.SynchronizeApiCall(() => NativeMethods.pmx_data_session_add_output(this.Handle, caps));
			// DataOutput's constructor registers the native data callback before this method
			// returns. A buffer delivered before the caller attaches a DataReceived handler
			// therefore finds no handler and is dropped.
			var output = new DataOutput(this.Participant.PmxRoot, outputId, this.RemoveOutput);
			this.AddOutput(output);
			return output;
		}

		private static class NativeMethods
		{
			/// <summary>
			/// Caps are marshalled as ANSI. With best-fit mapping off and unmappable characters set
			/// to throw, a character with no ANSI equivalent raises an exception instead of being
			/// replaced.
			/// </summary>
			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_data_session_add_input(IntPtr sessionHandle, string caps);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_data_session_add_output(IntPtr sessionHandle, string caps);
		}
	}
}

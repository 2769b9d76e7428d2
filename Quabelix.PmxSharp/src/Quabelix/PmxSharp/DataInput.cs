/*
 * An input the application pushes buffers into. Key unit requests from whatever the input's media
 * is sent to come back through a native callback registered in the constructor (kept in a field
 * so that it is not collected) and are raised as KeyUnitRequest.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	internal class DataInput : Input, IDataInput
	{
		private readonly NativeCallbacks.KeyUnitCallback keyUnitCallbackDelegate;

		public DataInput(PmxRoot pmxRoot, uint id, Action<uint> disposingCallback)
			: base(pmxRoot, id, disposingCallback)
		{
			this.keyUnitCallbackDelegate = this.OnKeyUnitRequest;
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_data_input_set_key_unit_callback(this.PmxRoot.Handle, this.Id, this.keyUnitCallbackDelegate, IntPtr.Zero));
		}

		public event EventHandler<EventArgs> KeyUnitRequest;

		public void PushData(byte[] data, string caps, uint[] tags = null)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_data_input_push(
				this.PmxRoot.Handle, this.Id, data, data.Length, caps, tags, tags?.Length ?? 0));
		}

		private void OnKeyUnitRequest(IntPtr userData, uint inputId) => this.KeyUnitRequest?.Invoke(this, EventArgs.Empty);

		private static class NativeMethods
		{
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_data_input_set_key_unit_callback(IntPtr pmxRootHandle, uint input_id, NativeCallbacks.KeyUnitCallback key_unit_cb, IntPtr user_data);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_root_data_input_push(IntPtr pmxRootHandle, uint input_id,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] byte[] data, int size, string caps,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] uint[] tags, int num_tags);
		}
	}
}

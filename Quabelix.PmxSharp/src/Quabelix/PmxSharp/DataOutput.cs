/*
 * An output that hands buffers to the application. The native engine calls the callback
 * registered in the constructor (kept in a field so that it is not collected) on its own thread;
 * each call is raised as DataReceived with the buffer's memory, valid only during the handler.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	internal class DataOutput : Output, IDataOutput
	{
		private readonly NativeCallbacks.DataCallback dataCallbackDelegate;

		public DataOutput(PmxRoot pmxRoot, uint id, Action<uint> disposingCallback)
			: base(pmxRoot, id, disposingCallback)
		{
			this.dataCallbackDelegate = this.OnData;
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_data_output_set_data_callback(this.PmxRoot.Handle, this.Id, this.dataCallbackDelegate, IntPtr.Zero));
		}

		public event EventHandler<DataReceivedEventArgs> DataReceived;

		public void RequestKeyUnit()
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_output_request_key_unit(this.PmxRoot.Handle, this.Id));
		}

		private void OnData(IntPtr userData, uint outputId, IntPtr data, int size, ulong timeStampNs, string caps) =>
			this.DataReceived?.Invoke(this, new DataReceivedEventArgs(data, size, timeStampNs, caps));

		private static class NativeMethods
		{
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_data_output_set_data_callback(IntPtr pmxRootHandle, uint output_id, NativeCallbacks.DataCallback data_cb, IntPtr user_data);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_output_request_key_unit(IntPtr pmxRootHandle, uint output_id);
		}
	}
}

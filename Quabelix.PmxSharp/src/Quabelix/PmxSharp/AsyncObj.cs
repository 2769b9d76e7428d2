/*
 * A native async object is what the pmx remove and set-state calls return: a handle to an
 * operation that completes on the engine's side. WaitForCompletion blocks until it is done and
 * frees it; TaskAsync waits on a pool thread and then reads the result the native side wrote into
 * the unmanaged block it was given, freeing both.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Quabelix.PmxSharp
{
	internal static class AsyncObj
	{
		public static void WaitForCompletion(IntPtr asyncObj)
		{
			try
			{
				NativeMethods.pmx_async_obj_wait(asyncObj);
			}
			finally
			{
				NativeMethods.pmx_async_obj_free(asyncObj);
			}
		}

		public static Task<T> TaskAsync<T>(IntPtr asyncObj, IntPtr result) =>
			Task.Run(() =>
			{
				try
				{
					WaitForCompletion(asyncObj);
					return Marshal.PtrToStructure<T>(result);
				}
				finally
				{
					Marshal.FreeHGlobal(result);
				}
			});

		private static class NativeMethods
		{
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_async_obj_wait(IntPtr asyncObj);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_async_obj_free(IntPtr asyncObj);
		}
	}
}

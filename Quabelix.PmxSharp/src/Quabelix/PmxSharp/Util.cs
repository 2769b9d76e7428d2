/*
 * Small helpers for the native calls: a C boolean from a bool, and a copy of a structure in
 * unmanaged memory that the native side fills in and AsyncObj.TaskAsync reads back and frees.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	internal static class Util
	{
		public static int ToCBool(bool value) => value ? 1 : 0;

		public static IntPtr MarshalStructureToHGlobalCopy<T>(T value)
		{
			IntPtr memHandle = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
			try
			{
				Marshal.StructureToPtr(value, memHandle, false);
				return memHandle;
			}
			catch
			{
				Marshal.FreeHGlobal(memHandle);
				throw;
			}
		}
	}
}

/*
 * The shapes of the functions the native engine calls back; whoever hands one to the engine keeps
 * the delegate in a field so that it is not collected while the engine may call it.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	internal static class NativeCallbacks
	{
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void PexcisionParticipantListCallback(IntPtr userData, uint outputId,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] uint[] pexcisionIds, int len);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void VideoInfoCallback(IntPtr userData, uint outputId, ref VideoInfo videoInfo);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void RoIListCallback(IntPtr userData, uint outputId,
			[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)] RoI[] rois, int len);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void DataCallback(IntPtr userData, uint outputId, IntPtr data, int size, ulong timeStampNs,
			[MarshalAs(UnmanagedType.LPStr)] string caps);

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void KeyUnitCallback(IntPtr userData, uint inputId);

		/// <summary>
		/// entries points at numEntries native VsrEntry values.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		internal delegate void VsrCallback(IntPtr userData, uint ssrc, uint msi, IntPtr entries, int numEntries);
	}
}

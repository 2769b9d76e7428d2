/*
 * Managed handle for a native pexcision video input created by PexcisionSession.AddVideoInput,
 * keeping the pexcision id next to the native input id; Configure sends a VideoInfo for this input
 * to the root.
 */
using System;

namespace Quabelix.PmxSharp
{
	internal class PexcisionVideoInput : Input, IPexcisionVideoInput
	{
		public PexcisionVideoInput(PmxRoot pmxRoot, uint id, uint pexcisionId, Action<uint> disposingCallback)
			: base(pmxRoot, id, disposingCallback)
		{
			this.PexcisionId = pexcisionId;
		}

		public uint PexcisionId { get; }

		public void Configure(VideoInfo videoInfo)
		{
			// No regions of interest are sent: rois is null with rois_len 0, and the uint the
			// native call returns is discarded.
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_temp_fixme_configure_pexcision_video_input(
				this.PmxRoot.Handle,
				this.Id,
				ref videoInfo,
				/*rois*/ null,
				/*rois_len*/ 0));
		}

		private static class NativeMethods
		{
			/// <summary>
			/// SizeParamIndex = 4 tells the marshaler that the array length is in the zero-based
			/// fifth parameter, rois_len.
			/// </summary>
			[System.Runtime.InteropServices.DllImport(
				"pmx.dll",
				CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl,
				CharSet = System.Runtime.InteropServices.CharSet.Ansi,
				ExactSpelling = true,
				BestFitMapping = false,
				ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_root_temp_fixme_configure_pexcision_video_input(
				IntPtr pmxRoot,
				uint input_id, ref VideoInfo videoInfo,
				[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray,
				 SizeParamIndex = 4)]
				RoI[] rois,
				int rois_len);
		}
	}
}

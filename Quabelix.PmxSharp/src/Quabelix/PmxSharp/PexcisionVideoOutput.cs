/*
 * Managed video output created by PexcisionSession.AddVideoOutput that turns three native
 * notifications (participant list, video format and region list) into .NET events. The constructor
 * builds delegates for its private handlers and keeps them in fields. It then registers them with
 * the native configure call, together with the participant-count hint.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using static Quabelix.PmxSharp.NativeCallbacks;

namespace Quabelix.PmxSharp
{
	internal class PexcisionVideoOutput : Output, IPexcisionVideoOutput
	{
		// NOTE: Keep these around to avoid them being GC:ed underneath us
		private readonly PexcisionParticipantListCallback participantListCallbackDelegate;
		private readonly VideoInfoCallback videoInfoCallbackDelegate;
		private readonly RoIListCallback roiListCallbackDelegate;

		public PexcisionVideoOutput(PmxRoot pmxRoot, uint id, int numParticipants, Action<uint> disposingCallback)
			: base(pmxRoot, id, disposingCallback)
		{
			this.participantListCallbackDelegate = this.OnParticipantListChange;
			this.videoInfoCallbackDelegate = this.OnVideoInfoChange;
			this.roiListCallbackDelegate = this.OnRoIListChange;

			// Registration happens inside the constructor, before any caller can subscribe, so
			// notifications that arrive before a handler is attached are dropped by the
			// null-conditional invokes. User data is IntPtr.Zero and the handlers ignore it.
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_temp_fixme_configure_pexcision_video_output(
				this.PmxRoot.Handle,
				this.Id,
				numParticipants,
				this.participantListCallbackDelegate,
				this.videoInfoCallbackDelegate,
				this.roiListCallbackDelegate,
				IntPtr.Zero));
		}

		public event EventHandler<PexcisionParticipantListChangedEventArgs> ParticipantListChanged;
		public event EventHandler<VideoInfoChangedEventArgs> VideoInfoChanged;
		public event EventHandler<RoIListChangedEventArgs> RoIListChanged;

		/// <summary>
		/// outputId and len are not read; the array goes straight into the event args.
		/// </summary>
		private void OnParticipantListChange(IntPtr userData, uint outputId, uint[] pexcisionIds, int len) =>
			this.ParticipantListChanged?.Invoke(this,
			                                    new PexcisionParticipantListChangedEventArgs(pexcisionIds));
		private void OnVideoInfoChange(IntPtr userData, uint outputId, ref VideoInfo videoInfo) =>
			this.VideoInfoChanged?.Invoke(this, new VideoInfoChangedEventArgs(videoInfo));
		/// <summary>
		/// A RoI array selects the IEnumerable constructor, which copies it into an immutable list;
		/// a null array makes that constructor throw ArgumentNullException inside the callback.
		/// </summary>
		private void OnRoIListChange(IntPtr userData, uint outputId, RoI[] rois, int len) =>
			this.RoIListChanged?.Invoke(this, new RoIListChangedEventArgs(rois));

		private static class NativeMethods
		{
			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_root_temp_fixme_configure_pexcision_video_output(
				IntPtr pmxRoot,
				uint output_id, int num_participants,
				PexcisionParticipantListCallback plist_cb, VideoInfoCallback vinfo_cb,
				RoIListCallback roi_list_cb,
				IntPtr user_data);
		}
	}
}

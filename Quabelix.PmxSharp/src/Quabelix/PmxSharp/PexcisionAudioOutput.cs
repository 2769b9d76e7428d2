/*
 * Output that registers a native participant-list callback during construction and republishes
 * each callback as the ParticipantListChanged event carrying the reported pexcision ids.
 */
using System;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
    internal class PexcisionAudioOutput : Output, IPexcisionAudioOutput
    {
        /// <summary>
        /// Held in a readonly field for the object's lifetime, so the delegate passed to native
        /// code is not garbage-collected while it is registered.
        /// </summary>
        private readonly NativeCallbacks.PexcisionParticipantListCallback participantListCallbackDelegate;

        public PexcisionAudioOutput(PmxRoot pmxRoot, uint id, Action<uint> disposingCallback)
            : base(pmxRoot, id, disposingCallback)
        {
            participantListCallbackDelegate = OnParticipantListChange;
            SynchronizeApiCall(() => NativeMethods.pmx_root_temp_fixme_configure_pexcision_audio_output(PmxRoot.Handle, Id, participantListCallbackDelegate, IntPtr.Zero));
        }

        public event EventHandler<PexcisionParticipantListChangedEventArgs> ParticipantListChanged;

        /// <summary>
        /// The event args copy pexcisionIds into an immutable list; when there are no subscribers,
        /// the null-conditional skips both the allocation and the raise.
        /// </summary>
        private void OnParticipantListChange(IntPtr userData, uint outputId, uint[] pexcisionIds, int len)
        {
            ParticipantListChanged?.Invoke(this, new PexcisionParticipantListChangedEventArgs(pexcisionIds));
        }
        
        private static class NativeMethods
        {
            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern uint pmx_root_temp_fixme_configure_pexcision_audio_output(IntPtr pmxRootHandle, uint output_id, NativeCallbacks.PexcisionParticipantListCallback plist_cb, IntPtr user_data);
        }
    }
}

/*
 * Wraps one native pexcision session handle owned by a Participant and builds managed wrappers for
 * the audio and video inputs and outputs that the native side adds to it. Each Add method works
 * the same way. It checks that the session is not disposed and makes the native add call through
 * SynchronizeApiCall to get a numeric id. It then builds the wrapper against the participant's
 * PmxRoot, with RemoveInput or RemoveOutput as its disposing callback, and registers it with
 * AddInput or AddOutput. SetStateAsync instead hands an unmanaged result block to the native call
 * and turns the returned native async object into a Task.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static Quabelix.PmxSharp.Util;

namespace Quabelix.PmxSharp
{
	internal class PexcisionSession : BaseSession, IPexcisionSession
	{
		public PexcisionSession(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
			: base(participant, handle, disposingCallback)
		{ }

		/// <summary>
		/// Formats with invariant culture and pads the handle to eight lowercase hex digits, so
		/// handle 0x1A2B prints as "&lt;0x00001a2b&gt;" after the participant and type name.
		/// </summary>
		public override string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "{0}.{1}<0x{2:x8}>", Participant, GetType().Name, Handle);

		public IPexcisionAudioInput AddAudioInput(uint pexcisionId)
		{
			AssertNotDisposed();

			// The native add runs before any wrapper exists, so if it throws, nothing is
			// registered with the session; the returned uint becomes the input's id.
			uint inputId = SynchronizeApiCall(() => NativeMethods.pmx_pexcision_session_add_audio_input(Handle, pexcisionId));
			// The wrapper keeps pexcisionId next to the native id, and RemoveInput, passed as its
			// disposing callback, ties the input's disposal back to this session.
			var pexcisionAudioInput = new PexcisionAudioInput(
				pmxRoot: Participant.PmxRoot,
				id: inputId,
				pexcisionId: pexcisionId,
				disposingCallback: RemoveInput);
			AddInput(pexcisionAudioInput);

			return pexcisionAudioInput;
		}

		public IPexcisionVideoInput AddVideoInput(uint pexcisionId)
		{
			AssertNotDisposed();

			uint inputId = SynchronizeApiCall(() => NativeMethods.pmx_pexcision_session_add_video_input(Handle, pexcisionId));
			var pexcisionVideoInput = new PexcisionVideoInput(
				pmxRoot: Participant.PmxRoot,
				id: inputId,
				pexcisionId: pexcisionId,
				disposingCallback: RemoveInput);
			AddInput(pexcisionVideoInput);

			return pexcisionVideoInput;
		}

		public IPexcisionAudioOutput AddAudioOutput()
		{
			AssertNotDisposed();
			uint outputId = SynchronizeApiCall(() => NativeMethods.pmx_pexcision_session_add_audio_output(Handle));
			var output = new PexcisionAudioOutput(
				pmxRoot: Participant.PmxRoot,
				id: outputId,
				disposingCallback: RemoveOutput);
			AddOutput(output);

			return output;
		}

		/// <summary>
		/// The hint is not given to the native add call; it reaches the native side only when the
		/// PexcisionVideoOutput constructor passes it to its configure call.
		/// </summary>
		public IPexcisionVideoOutput AddVideoOutput(int hintNumPexcisionParticipants)
		{
			AssertNotDisposed();
			uint outputId = SynchronizeApiCall(() => NativeMethods.pmx_pexcision_session_add_video_output(Handle));
			var output = new PexcisionVideoOutput(
				pmxRoot: Participant.PmxRoot,
				id: outputId,
				numParticipants: hintNumPexcisionParticipants,
				disposingCallback: RemoveOutput);
			AddOutput(output);

			return output;
		}

		public Task<PexcisionSessionStateChangeResult> SetStateAsync(State newState)
		{
			// Reason is preset to OK before the block is copied to unmanaged memory. The same
			// pointer goes to the native call and then to AsyncObj.TaskAsync, together with the
			// native async handle that call returns.
			var stateChangedResult =
				new PexcisionSessionStateChangeResult(PexcisionSessionStateChangeReason.OK);
			var stateChangedResultPtr = MarshalStructureToHGlobalCopy(stateChangedResult);
			var pmxAsyncObj = SynchronizeApiCall(
				() => NativeMethods.pmx_pexcision_session_set_state(Handle, newState, stateChangedResultPtr));
			return AsyncObj.TaskAsync<PexcisionSessionStateChangeResult>(pmxAsyncObj, stateChangedResultPtr);
		}

		/// <summary>
		/// All imports use pmx.dll with Cdecl; the char-set settings only affect string arguments,
		/// which none of these take.
		/// </summary>
		private static class NativeMethods
		{
			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_pexcision_session_add_audio_input(IntPtr sessionHandle, uint pexcision_id);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_pexcision_session_add_video_input(IntPtr sessionHandle, uint pexcision_id);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_pexcision_session_add_audio_output(IntPtr sessionHandle);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern uint pmx_pexcision_session_add_video_output(IntPtr sessionHandle);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern IntPtr pmx_pexcision_session_set_state(
				IntPtr sessionHandle, State newState, IntPtr stateChangedResult);
		}
	}
}

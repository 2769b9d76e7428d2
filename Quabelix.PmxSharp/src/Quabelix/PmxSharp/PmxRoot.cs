/*
 * Owns one native root handle. The constructor allocates it and turns off abort on flow errors,
 * CreateParticipant creates native participants and tracks their wrappers by native handle, and
 * Dispose disposes every tracked participant before freeing the root. All native calls on a root
 * go through SynchronizeApiCall, which serializes them on one lock. Participants are removed
 * through the RemoveParticipant callback handed to each wrapper, which drops the dictionary entry
 * and waits for the native removal to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Quabelix.Logging;
using Quabelix.Util;
using static Quabelix.PmxSharp.Util;

namespace Quabelix.PmxSharp
{
	/// <inheritdoc cref="Quabelix.PmxSharp.IPmxRoot"/>
	public class PmxRoot : ThreadSafeDisposable, IPmxRoot
	{
		/// <summary>
		/// Set only at the end of Dispose and checked by AssertNotDisposed.
		/// </summary>
		private bool disposed = false;
		/// <summary>
		/// Serializes every native call made on this root; Monitor locks are reentrant, so a nested
		/// SynchronizeApiCall on the same thread does not deadlock.
		/// </summary>
		private readonly object apiLock = new object();
		/// <summary>
		/// Keyed by the native participant handle, so RemoveParticipant, which receives only the
		/// handle, can find and drop the entry.
		/// </summary>
		private readonly ConcurrentDictionary<IntPtr, Participant> participants =
			new ConcurrentDictionary<IntPtr, Participant>();

		public PmxRoot(ILogger logger)
		{
			this.Logger = logger;
			// Logger is assigned first because the trace below uses it, and apiLock already exists
			// because field initializers run before the constructor body.
			this.Handle = this.SynchronizeApiCall(() => NativeMethods.pmx_root_new());
			this.Logger.Trace().Message("Allocated Pmx handle").Add("PmxRoot", this).Write();

			// Passes false through ToCBool to the native int flag right after allocation, before
			// any participant exists.
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_temp_fixme_abort_on_flow_error(this.Handle, ToCBool(false)));
			this.Logger.Trace().Message("Disabled abort-on-error").Add("PmxRoot", this).Write();
		}

		internal IntPtr Handle { get; }
		internal ILogger Logger { get; }

		public override string ToString() =>
			string.Format(CultureInfo.InvariantCulture, "{0}<0x{1:x8}>", GetType().Name, this.Handle);

		///<inheritdoc cref="Quabelix.PmxSharp.IPmxRoot"/>
		public IParticipant CreateParticipant()
		{
			this.AssertNotDisposed();
			var participantHandle = this.SynchronizeApiCall(() => NativeMethods.pmx_root_create_participant(this.Handle));
			// RemoveParticipant is passed as the participant's removal callback, so the wrapper
			// reports back with its own handle.
			var participant = new Participant(this, participantHandle, this.RemoveParticipant);
			bool success = this.participants.TryAdd(participantHandle, participant);
			return participant;
		}

		public void ConfigureMP4Input(IInput audioInput, IInput videoInput, bool live, bool decode)
		{
			this.AssertNotDisposed();

			// Only the Id of each input is sent, read inside the lock together with the live and
			// decode flags converted by ToCBool.
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_configure_mp4_input(
				                        this.Handle,
				                        audioInput.Id, videoInput.Id,
				                        ToCBool(live), ToCBool(decode)));
		}

		internal void SynchronizeApiCall(Action action)
		{
			lock (this.apiLock)
			{
				action();
			}
		}

		internal TResult SynchronizeApiCall<TResult>(Func<TResult> func)
		{
			lock (this.apiLock)
			{
				return func();
			}
		}

		/// <summary>
		/// The disposing argument is not read; the same steps run in every case.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// A zero handle means there is no native root to release, so nothing is logged,
			// disposed or freed.
			if (this.Handle == IntPtr.Zero)
			{
				return;
			}

			this.Logger.Trace().Message($"In {this.GetType()}.{nameof(Dispose)}")
				.Add("PmxRoot", this)
				.Write();

			this.Logger.Trace().Message("Disposing all participants...").Add("PmxRoot", this).Write();
			// Copies the values first, so the loop walks a fixed list even if participants are
			// removed from the dictionary while it runs.
			var participantsToDispose = this.participants.Values.ToList();
			foreach (var participant in participantsToDispose)
			{
				this.Logger.Trace().Message("Explicitly calling Dispose() on participant...")
					.Add("PmxRoot", this)
					.Add("Participant", participant)
					.Write();
				participant.Dispose();
			}

			this.Logger.Trace().Message("All participants disposed").Add("PmxRoot", this).Write();

			this.Logger.Trace().Message("Freeing Pmx handle").Add("PmxRoot", this).Write();
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_free(this.Handle));
			// The flag is set only after the loop, so any RemoveParticipant call made while
			// participants are being disposed still passes AssertNotDisposed.
			this.disposed = true;
		}

		private void RemoveParticipant(IntPtr participantHandle)
		{
			this.AssertNotDisposed();
			this.Logger.Trace().Message("Removing participant")
				.Add("PmxRoot", this)
				.Add("ParticipantHandle", participantHandle)
				.Write();

			// The entry is removed before the native call. A handle that is missing, for example
			// one already removed, throws InvalidOperationException without touching the native
			// side.
			var participantRemoved = this.participants.TryRemove(participantHandle, out _);
			if (!participantRemoved)
			{
				throw new InvalidOperationException(
					$"{this} :: Tried to remove non-existent {nameof(Participant)} handle 0x{participantHandle:x8}");
			}

			// The wait for the native async object happens inside the lock, so other API calls on
			// this root block until the removal completes.
			this.SynchronizeApiCall(() =>
			{
				var pmxAsyncObj = NativeMethods.pmx_root_remove_participant(this.Handle, participantHandle);
				AsyncObj.WaitForCompletion(pmxAsyncObj);
			});
		}

		private void AssertNotDisposed()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
		}

		/// <summary>
		/// The int parameters carry booleans converted by ToCBool, and the IntPtr results are
		/// native handles or async objects.
		/// </summary>
		private static class NativeMethods
		{
			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern IntPtr pmx_root_new();

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_root_free(
				IntPtr pmxRootHandle);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern IntPtr pmx_root_create_participant(
				IntPtr pmxRootHandle);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern IntPtr pmx_root_remove_participant(
				IntPtr pmxRootHandle,
				IntPtr participantHandle);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_root_configure_mp4_input(
				IntPtr pmxRootHandle,
				uint input_id_audio, uint input_id_video,
				int live, int decode);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_root_temp_fixme_abort_on_flow_error(
				IntPtr pmxRootHandle,
				int abort_on_flow_error);
		}
	}
}

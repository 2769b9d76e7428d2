/*
 * Managed handle of one native input, known to the root by its id. The flag setters go to the
 * root under its API lock; Dispose tells the owning session (the callback) and removes the native
 * input.
 */
using System;
using System.Runtime.InteropServices;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Every root-level native call names this input by the root handle plus its id, not by a
	/// handle of its own. Setters check disposal first and then run under the root's API lock.
	/// </summary>
	internal class Input : ThreadSafeDisposable, IInput
	{
		/// <summary>
		/// The constructor throws ArgumentException for this value, so a constructed Input never
		/// carries it.
		/// </summary>
		public const uint InputIdNone = uint.MaxValue;

		/// <summary>
		/// Called with the id during Dispose, before the native input is removed. It must not be
		/// null: the constructor throws ArgumentNullException, but only after the id check has
		/// passed.
		/// </summary>
		private readonly Action<uint> disposingCallback;
		private bool disposed;

		public Input(PmxRoot pmxRoot, uint id, Action<uint> disposingCallback)
		{
			if (id == InputIdNone)
				throw new ArgumentException("Invalid Input ID", nameof(id));
			this.disposingCallback = disposingCallback ?? throw new ArgumentNullException(nameof(disposingCallback));
			this.PmxRoot = pmxRoot;
			this.Id = id;
		}

		public uint Id { get; }

		protected PmxRoot PmxRoot { get; }

		private ILogger Logger => this.PmxRoot.Logger;

		/// <summary>
		/// For example, an Input with id 3 renders as the root's text followed by ".Input(id=3)". A
		/// subclass shows its own type name in place of Input.
		/// </summary>
		public override string ToString() => FormattableString.Invariant($"{this.PmxRoot}.{this.GetType().Name}(id={this.Id})");

		public void EnableStudioSound(bool enable) =>
			this.SetFlag(() => NativeMethods.pmx_root_input_enable_studio_sound(this.PmxRoot.Handle, this.Id, Util.ToCBool(enable)));

		public void DisableVad(bool disable) =>
			this.SetFlag(() => NativeMethods.pmx_root_input_disable_vad(this.PmxRoot.Handle, this.Id, Util.ToCBool(disable)));

		public void SetParsedPerfectStream(bool enable) =>
			this.SetFlag(() => NativeMethods.pmx_root_input_set_parsed_perfect_stream(this.PmxRoot.Handle, this.Id, Util.ToCBool(enable)));

		public void DisableDecoder(bool disable) =>
			this.SetFlag(() => NativeMethods.pmx_root_input_disable_decoder(this.PmxRoot.Handle, this.Id, Util.ToCBool(disable)));

		internal void SynchronizeApiCall(Action action) => this.PmxRoot.SynchronizeApiCall(action);

		internal TResult SynchronizeApiCall<TResult>(Func<TResult> func) => this.PmxRoot.SynchronizeApiCall(func);

		/// <summary>
		/// The disposing flag is not consulted. The session drops its entry first, then the native
		/// input is removed under the lock, and only then is disposed set. If the native call
		/// throws, disposed stays false and the setters stay usable.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			this.Logger.Trace().Message($"In {this.GetType()}.Dispose").Add("PmxRoot", this.PmxRoot).Add("InputId", this.Id).Write();
			this.disposingCallback(this.Id);
			this.SynchronizeApiCall(() => NativeMethods.pmx_root_remove_input(this.PmxRoot.Handle, this.Id));
			this.disposed = true;
		}

		protected void AssertNotDisposed()
		{
			if (this.disposed)
				throw new ObjectDisposedException(this.GetType().FullName);
		}

		/// <summary>
		/// The lambda has already turned the bool into a C int (1 or 0) through Util.ToCBool. This
		/// method only adds the disposal check and the lock.
		/// </summary>
		private void SetFlag(Action nativeCall)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(nativeCall);
		}

		/// <summary>
		/// Each flag is passed as an int, with 1 meaning true and 0 meaning false, because these
		/// entry points take a C boolean.
		/// </summary>
		private static class NativeMethods
		{
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_remove_input(IntPtr pmxRootHandle, uint input_id);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_input_enable_studio_sound(IntPtr pmxRootHandle, uint input_id, int enable);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_input_disable_vad(IntPtr pmxRootHandle, uint input_id, int disable);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_input_set_parsed_perfect_stream(IntPtr pmxRootHandle, uint input_id, int enable);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_root_input_disable_decoder(IntPtr pmxRootHandle, uint input_id, int disable);
		}
	}
}

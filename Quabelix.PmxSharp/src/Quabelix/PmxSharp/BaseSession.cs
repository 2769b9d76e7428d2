/*
 * What every session kind shares: the owning participant, the native session handle, and the
 * inputs and outputs created on it, kept by id. Disposing a session disposes its inputs and
 * outputs, each of which removes itself here through RemoveInput/RemoveOutput, and then hands the
 * handle to the disposing callback (the participant's remove method for this session kind).
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	internal abstract class BaseSession : ThreadSafeDisposable, ISession
	{
		private readonly ConcurrentDictionary<uint, Input> inputs = new ConcurrentDictionary<uint, Input>();
		private readonly ConcurrentDictionary<uint, Output> outputs = new ConcurrentDictionary<uint, Output>();
		private readonly Action<IntPtr> disposingCallback;
		private bool disposed;

		protected BaseSession(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
		{
			if (handle == IntPtr.Zero)
				throw new ArgumentException("Invalid Session handle", nameof(handle));
			this.disposingCallback = disposingCallback ?? throw new ArgumentNullException(nameof(disposingCallback));
			this.Participant = participant;
			this.Handle = handle;
		}

		internal Participant Participant { get; }

		internal IntPtr Handle { get; }

		private ILogger Logger => this.Participant.PmxRoot.Logger;

		public override string ToString() => FormattableString.Invariant($"{this.Participant}.{this.GetType().Name}<0x{this.Handle:x8}>");

		internal void SynchronizeApiCall(Action action) => this.Participant.SynchronizeApiCall(action);

		internal TResult SynchronizeApiCall<TResult>(Func<TResult> func) => this.Participant.SynchronizeApiCall(func);

		protected void AssertNotDisposed()
		{
			if (this.disposed)
				throw new ObjectDisposedException(this.GetType().FullName);
		}

		protected void AddInput(Input input) => this.inputs.TryAdd(input.Id, input);

		protected void AddOutput(Output output) => this.outputs.TryAdd(output.Id, output);

		protected void RemoveInput(uint inputId) => this.inputs.TryRemove(inputId, out _);

		protected void RemoveOutput(uint outputId) => this.outputs.TryRemove(outputId, out _);

		protected override void Dispose(bool disposing)
		{
			this.Logger.Trace().Message($"In {this.GetType()}.Dispose").Add("Session", this).Write();
			foreach (var output in this.outputs.Values.ToList())
				output.Dispose();
			foreach (var input in this.inputs.Values.ToList())
				input.Dispose();
			this.disposingCallback(this.Handle);
			this.disposed = true;
		}
	}
}

/*
 * Wraps one native output of a PmxRoot, identified by a numeric id, and forwards connect, mix and
 * tagging requests to the native library using the root's handle plus that id. Every public
 * operation first checks the disposed flag and then runs its P/Invoke through the root's
 * SynchronizeApiCall. On disposal it notifies the owner through the callback given at construction
 * and then removes the output natively. After that, further calls throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
    internal class Output : ThreadSafeDisposable, IOutput
    {
        /// <summary>
        /// Sentinel meaning no output; the constructor rejects it as an id and Dispose treats it as
        /// nothing to release.
        /// </summary>
        public const uint OutputIdNone = uint.MaxValue;

        /// <summary>
        /// Owner notification, invoked with this output's id at the start of disposal; the
        /// constructor requires it to be non-null.
        /// </summary>
        private readonly Action<uint> _disposingCallback;
        private bool _disposed;

        /// <summary>
        /// Derived types in this assembly can set it; if it becomes OutputIdNone, Dispose does
        /// nothing.
        /// </summary>
        public uint Id { get; private protected set; } = OutputIdNone;

        public Output(PmxRoot pmxRoot, uint id, Action<uint> disposingCallback)
        {
            if (id == OutputIdNone)
                throw new ArgumentException("Invalid Output ID", nameof(id));
            _disposingCallback = disposingCallback ?? throw new ArgumentNullException(nameof(disposingCallback));
            PmxRoot = pmxRoot;
            Id = id;
        }

        protected PmxRoot PmxRoot { get; private protected set; }

        ILogger Logger => PmxRoot.Logger;

        public override string ToString() => FormattableString.Invariant($"{PmxRoot}.{GetType().Name}(id={Id})");

        public void VideoConnect(IInputHandle fromInput, Codec outputCodec, ConnectionPoint connectionPoint,
            VideoConnectExtraParams extra = null)
        {
            AssertNotDisposed();
            SynchronizeApiCall(() =>
                NativeMethods.pmx_root_video_connect(PmxRoot.Handle, Id, fromInput.Id, outputCodec, connectionPoint, extra));
        }

        public void AudioConnect(IInputHandle fromInput, Codec outputCodec, ConnectionPoint connectionPoint,
            AudioConnectExtraParams extra = null)
        {
            AssertNotDisposed();
            SynchronizeApiCall(() =>
                NativeMethods.pmx_root_audio_connect(PmxRoot.Handle, Id, fromInput.Id, outputCodec, connectionPoint, extra));
        }

        public void MixVideo(IEnumerable<IInputHandle> fromInputs, VideoInfo videoInfo, Codec outputCodec)
        {
            AssertNotDisposed();
            // The input sequence is enumerated here, before the synchronized call, so that
            // enumeration runs outside the root's synchronized section; an empty sequence sends a
            // zero-length array.
            uint[] inputIds = fromInputs.Select(input => input.Id).ToArray();            
            SynchronizeApiCall(() =>
                NativeMethods.pmx_root_mix_video(PmxRoot.Handle, Id, inputIds, inputIds.Length, ref videoInfo, outputCodec));
        }

        public void SetTagToCsrc(bool enable)
        {
            AssertNotDisposed();            
            SynchronizeApiCall(() =>
                NativeMethods.pmx_root_set_tag_to_csrc(PmxRoot.Handle, Id, Util.ToCBool(enable)));
        }

        /// <summary>
        /// Both overloads just delegate to the owning PmxRoot, so every native call this output
        /// makes goes through the root's single synchronization entry point.
        /// </summary>
        internal void SynchronizeApiCall(Action action) => PmxRoot.SynchronizeApiCall(action);

        internal TResult SynchronizeApiCall<TResult>(Func<TResult> func) => PmxRoot.SynchronizeApiCall(func);

        /// <summary>
        /// The same steps run whether disposing is true or false. The owner callback runs first,
        /// then the native output is removed, and only then is the flag set that makes
        /// AssertNotDisposed throw.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Id == OutputIdNone)
                return;
            Logger.Trace().Message($"In {GetType()}.Dispose").Add("PmxRoot", PmxRoot).Add("OutputId", Id).Write();
            _disposingCallback(Id);
            NativeMethods.pmx_root_remove_output(PmxRoot.Handle, Id);
            _disposed = true;
        }

        protected void AssertNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        private static class NativeMethods
        {
            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_root_remove_output(IntPtr pmxRootHandle, uint output_id);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_root_video_connect(IntPtr pmxRootHandle, uint output_id, uint input_id, Codec codec, ConnectionPoint connection_point, VideoConnectExtraParams extra);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_root_audio_connect(IntPtr pmxRootHandle, uint output_id, uint input_id, Codec codec, ConnectionPoint connection_point, AudioConnectExtraParams extra);

            /// <summary>
            /// SizeParamIndex = 3 is zero-based, so the marshaller takes the array length from
            /// num_input_ids, the fourth parameter.
            /// </summary>
            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_root_mix_video(IntPtr pmxRootHandle, uint output_id, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]uint[] input_ids, int num_input_ids, ref VideoInfo info, Codec codec);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_root_set_tag_to_csrc(IntPtr pmxRootHandle, uint output_id, int enable);
        }
    }
}

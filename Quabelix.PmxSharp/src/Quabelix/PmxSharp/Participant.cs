/*
 * Wraps one native participant handle owned by a PmxRoot and creates five kinds of sessions on it,
 * tracking each created session in a dictionary keyed by its native session handle. Each Create
 * method asks the native side for a handle inside the root's synchronized section, wraps it in the
 * matching session class, and passes that session a private Remove method as its disposing
 * callback. A Remove method drops the dictionary entry, throwing if it is missing, then removes
 * the session natively and waits on the returned async object. Disposing the participant disposes
 * every tracked session before notifying its own owner.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using Quabelix.Logging;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
    internal class Participant : ThreadSafeDisposable, IParticipant
    {
        /// <summary>
        /// Tracks live sessions by native handle; the Create methods add entries and the Remove
        /// methods take them out.
        /// </summary>
        private readonly ConcurrentDictionary<IntPtr, BaseSession> _sessions = new ConcurrentDictionary<IntPtr, BaseSession>();
        /// <summary>
        /// Owner notification invoked with this participant's handle at the end of Dispose; the
        /// constructor requires it to be non-null.
        /// </summary>
        private readonly Action<IntPtr> _disposingCallback;
        private bool _disposed;

        public Participant(PmxRoot pmxRoot, IntPtr handle, Action<IntPtr> disposingCallback)
        {
            // IntPtr.Zero is rejected, so a constructed participant always holds a non-zero
            // handle.
            if (handle == IntPtr.Zero)
                throw new ArgumentException("Invalid Participant handle", nameof(handle));
            _disposingCallback = disposingCallback ?? throw new ArgumentNullException(nameof(disposingCallback));
            PmxRoot = pmxRoot;
            Handle = handle;
        }

        internal PmxRoot PmxRoot { get; }

        IntPtr Handle { get; }

        ILogger Logger => PmxRoot.Logger;

        public override string ToString() => FormattableString.Invariant($"{PmxRoot}.{GetType().Name}<0x{Handle:x8}>");

        /// <summary>
        /// Only the native create call runs under the root's synchronization; building the wrapper
        /// and inserting it into the dictionary happen after that call returns. The four Create
        /// methods below follow the same pattern, each pairing its native create call with the
        /// matching session class and Remove method.
        /// </summary>
        public ISession CreateSession()
        {
            AssertNotDisposed();
            var sessionHandle = SynchronizeApiCall(() => NativeMethods.pmx_participant_create_session(Handle));
            // RemoveSession is passed as the disposing callback, so the session reports its handle
            // back here for untracking and native removal.
            var session = new Session(this, sessionHandle, RemoveSession);
            var added = _sessions.TryAdd(sessionHandle, session);
            return session;
        }

        public IRtpSession CreateRtpSession()
        {
            AssertNotDisposed();
            var sessionHandle = SynchronizeApiCall(() => NativeMethods.pmx_participant_create_rtp_session(Handle));
            var session = new RtpSession(this, sessionHandle, RemoveRtpSession);
            var added = _sessions.TryAdd(sessionHandle, session);
            return session;
        }

        public IDataSession CreateDataSession()
        {
            AssertNotDisposed();
            var sessionHandle = SynchronizeApiCall(() => NativeMethods.pmx_participant_create_data_session(Handle));
            var session = new DataSession(this, sessionHandle, RemoveDataSession);
            var added = _sessions.TryAdd(sessionHandle, session);
            return session;
        }

        public IMp4Session CreateMp4Session()
        {
            AssertNotDisposed();
            var sessionHandle = SynchronizeApiCall(() => NativeMethods.pmx_participant_create_mp4_session(Handle));
            var session = new Mp4Session(this, sessionHandle, RemoveMp4Session);
            var added = _sessions.TryAdd(sessionHandle, session);
            return session;
        }

        public IPexcisionSession CreatePexcisionSession()
        {
            AssertNotDisposed();
            var sessionHandle = SynchronizeApiCall(() => NativeMethods.pmx_participant_create_pexcision_session(Handle));
            var session = new PexcisionSession(this, sessionHandle, RemovePexcisionSession);
            var added = _sessions.TryAdd(sessionHandle, session);
            return session;
        }

        /// <summary>
        /// Forwarded as-is under the root's synchronization; the managed side does no range check,
        /// and the same holds for SetMaxTxKbps.
        /// </summary>
        public void SetJitterbufferLatency(int latencyMs)
        {
            AssertNotDisposed();
            SynchronizeApiCall(() =>
                NativeMethods.pmx_participant_set_jitterbuffer_latency(Handle, latencyMs));
        }

        public void SetMaxTxKbps(int maxTxKbps)
        {
            AssertNotDisposed();
            SynchronizeApiCall(() =>
                NativeMethods.pmx_participant_set_max_tx_kbps(Handle, maxTxKbps));
        }

        /// <summary>
        /// Holds the most recently registered wrapper; each new registration replaces the previous
        /// reference.
        /// </summary>
        private Participant._RxStatsCallback rxStatsCallbackDelegate; // Stop these from getting garbage-collected

        public void SetRxStatsCallback(RxStatsCallback callback)
        {
            AssertNotDisposed();

            // Adapts the native callback signature to the public one: the user-data pointer is
            // dropped and the stats struct is passed through by reference.
            void _InnerCallback(IntPtr userData, ref StatsRX stats) => callback(ref stats);
            Participant._RxStatsCallback innerCallback = _InnerCallback;
            
            SynchronizeApiCall(() =>
            {
                // IntPtr.Zero is passed as user data because the wrapper closes over the callback
                // instead of relying on it.
                NativeMethods.pmx_participant_set_rx_stats_callback(Handle, innerCallback, IntPtr.Zero);
                // Stored inside the same synchronized call, right after registration, so the field
                // and the native registration change together.
                rxStatsCallbackDelegate = innerCallback;
            });
        }

        internal void SynchronizeApiCall(Action action) => PmxRoot.SynchronizeApiCall(action);

        internal TResult SynchronizeApiCall<TResult>(Func<TResult> func) => PmxRoot.SynchronizeApiCall(func);

        /// <summary>
        /// Sessions are disposed before _disposed is set, so any Remove callback reached from a
        /// session's Dispose during this loop still passes AssertNotDisposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Handle == IntPtr.Zero)
                return;
            Logger.Trace().Message($"In {GetType()}.Dispose").Add("PmxRoot", PmxRoot).Add("Participant", this).Write();
            Logger.Trace().Message("Disposing all sessions...").Add("PmxRoot", PmxRoot).Add("Participant", this).Write();
            // ToList takes a snapshot, so the loop runs over a fixed set of sessions even if their
            // disposal removes entries from _sessions.
            foreach (BaseSession session in _sessions.Values.ToList())
                session.Dispose();
            Logger.Trace().Message("All sessions disposed").Add("PmxRoot", PmxRoot).Add("Participant", this).Write();
            // The participant itself is not removed natively here; its handle goes to the owner
            // through this callback.
            _disposingCallback(Handle);
            _disposed = true;
        }

        /// <summary>
        /// The dictionary entry is removed first, so a second removal of the same handle throws
        /// InvalidOperationException before any native call is made. The native removal returns an
        /// async object handle. That handle is passed to AsyncObj.WaitForCompletion inside the same
        /// synchronized call, so the root's synchronized section stays occupied until that call
        /// returns.
        /// </summary>
        private void RemoveSession(IntPtr sessionHandle)
        {
            // After the participant is disposed, a late session callback throws
            // ObjectDisposedException here instead of reaching the native handle.
            AssertNotDisposed();
            Logger.Trace().Message("Removing session").Add("PmxRoot", PmxRoot).Add("Participant", this).Add("SessionHandle", sessionHandle).Write();
            bool removed = _sessions.TryRemove(sessionHandle, out BaseSession _);
            if (!removed)
                throw new InvalidOperationException($"{this} :: Tried to remove non-existent Session handle 0x{sessionHandle:x8}");
            SynchronizeApiCall(() =>
            {
                IntPtr asyncObjHandle = NativeMethods.pmx_participant_remove_session(Handle, sessionHandle);
                AsyncObj.WaitForCompletion(asyncObjHandle);
            });
        }

        /// <summary>
        /// Same sequence as RemoveSession, using the RTP-specific native removal.
        /// </summary>
        private void RemoveRtpSession(IntPtr sessionHandle)
        {
            AssertNotDisposed();
            Logger.Trace().Message("Removing rtp session").Add("PmxRoot", PmxRoot).Add("Participant", this).Add("SessionHandle", sessionHandle).Write();
            bool removed = _sessions.TryRemove(sessionHandle, out BaseSession _);
            if (!removed)
                throw new InvalidOperationException($"{this} :: Tried to remove non-existent Session handle 0x{sessionHandle:x8}");
            SynchronizeApiCall(() =>
            {
                IntPtr asyncObjHandle = NativeMethods.pmx_participant_remove_rtp_session(Handle, sessionHandle);
                AsyncObj.WaitForCompletion(asyncObjHandle);
            });
        }

        /// <summary>
        /// Same sequence as RemoveSession, using the data-session native removal.
        /// </summary>
        private void RemoveDataSession(IntPtr sessionHandle)
        {
            AssertNotDisposed();
            Logger.Trace().Message("Removing data session").Add("PmxRoot", PmxRoot).Add("Participant", this).Add("SessionHandle", sessionHandle).Write();
            bool removed = _sessions.TryRemove(sessionHandle, out BaseSession _);
            if (!removed)
                throw new InvalidOperationException($"{this} :: Tried to remove non-existent Session handle 0x{sessionHandle:x8}");
            SynchronizeApiCall(() =>
            {
                IntPtr asyncObjHandle = NativeMethods.pmx_participant_remove_data_session(Handle, sessionHandle);
                AsyncObj.WaitForCompletion(asyncObjHandle);
            });
        }

        /// <summary>
        /// Same sequence as RemoveSession, using the MP4 native removal.
        /// </summary>
        private void RemoveMp4Session(IntPtr sessionHandle)
        {
            AssertNotDisposed();
            Logger.Trace().Message("Removing mp4 session").Add("PmxRoot", PmxRoot).Add("Participant", this).Add("SessionHandle", sessionHandle).Write();
            bool removed = _sessions.TryRemove(sessionHandle, out BaseSession _);
            if (!removed)
                throw new InvalidOperationException($"{this} :: Tried to remove non-existent Session handle 0x{sessionHandle:x8}");
            SynchronizeApiCall(() =>
            {
                IntPtr asyncObjHandle = NativeMethods.pmx_participant_remove_mp4_session(Handle, sessionHandle);
                AsyncObj.WaitForCompletion(asyncObjHandle);
            });
        }

        /// <summary>
        /// Same sequence as RemoveSession, using the pexcision native removal; only the error text
        /// differs.
        /// </summary>
        private void RemovePexcisionSession(IntPtr sessionHandle)
        {
            AssertNotDisposed();
            Logger.Trace().Message("Removing pexcision session").Add("PmxRoot", PmxRoot).Add("Participant", this).Add("SessionHandle", sessionHandle).Write();
            bool removed = _sessions.TryRemove(sessionHandle, out BaseSession _);
            if (!removed)
                throw new InvalidOperationException($"{this} :: Tried to remove non-existent PexcisionSession handle 0x{sessionHandle:x8}");
            SynchronizeApiCall(() =>
            {
                IntPtr asyncObjHandle = NativeMethods.pmx_participant_remove_pexcision_session(Handle, sessionHandle);
                AsyncObj.WaitForCompletion(asyncObjHandle);
            });
        }

        private void AssertNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// Cdecl matches the convention declared on the imports, so the function pointer passed to
        /// the native library is called with the layout it expects.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void _RxStatsCallback(IntPtr user_data, ref StatsRX stats);

        private static class NativeMethods
        {
            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_create_session(IntPtr participantHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_create_rtp_session(IntPtr participantHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_create_data_session(IntPtr participantHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_create_mp4_session(IntPtr participantHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_create_pexcision_session(IntPtr participantHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_remove_session(IntPtr participantHandle, IntPtr sessionHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_remove_rtp_session(IntPtr participantHandle, IntPtr sessionHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_remove_data_session(IntPtr participantHandle, IntPtr sessionHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_remove_mp4_session(IntPtr participantHandle, IntPtr sessionHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr pmx_participant_remove_pexcision_session(IntPtr participantHandle, IntPtr sessionHandle);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_participant_set_jitterbuffer_latency(IntPtr participantHandle, int latency_ms);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_participant_set_max_tx_kbps(IntPtr participantHandle, int max_tx_kbps);

            [DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void pmx_participant_set_rx_stats_callback(IntPtr participantHandle, _RxStatsCallback rx_stats_cb, IntPtr user_data);
        }
    }
}

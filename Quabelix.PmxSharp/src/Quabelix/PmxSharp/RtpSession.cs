/*
 * An RTP session: its local and remote port pairs, codecs, SRTP keys, RTX, send limits, the
 * inputs (one per received SSRC, or any) and outputs (one per sent SSRC) on it, and video source
 * requests both ways. Received VSRs arrive on an engine thread and go to the callback set with
 * SetVsrCallback; the native callback delegate is kept in a field for as long as the session.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Every public method checks disposal and then runs its native call under the root's API lock,
	/// passing this session's handle. The session owns the Input and Output objects it creates, and
	/// each one is passed this session's removal method as its disposing callback.
	/// </summary>
	internal class RtpSession : BaseSession, IRtpSession
	{
		/// <summary>
		/// The marshalled byte size of VsrEntry, used as the stride when stepping through the
		/// native entry array handed to the VSR callback. Its sequential layout must match the
		/// native one.
		/// </summary>
		private static readonly int VsrEntrySize = Marshal.SizeOf<VsrEntry>();

		/// <summary>
		/// Replaced on every SetVsrCallback call. The new delegate is stored only after the native
		/// registration returns, inside the same locked call.
		/// </summary>
		private NativeCallbacks.VsrCallback vsrCallbackDelegate; // Stop it from getting garbage-collected

		public RtpSession(Participant participant, IntPtr handle, Action<IntPtr> disposingCallback)
			: base(participant, handle, disposingCallback)
		{ }

		/// <summary>
		/// With no remote ports, the native call receives a null remote IP and 0 for both remote
		/// ports.
		/// </summary>
		public void SetPorts(RtpPortPair localPorts) => this.SetPorts(localPorts, null);

		/// <summary>
		/// The cast to a nullable port pair selects the private overload, so this method does not
		/// call itself.
		/// </summary>
		public void SetPorts(RtpPortPair localPorts, RtpPortPair remotePorts) => this.SetPorts(localPorts, (RtpPortPair?)remotePorts);

		/// <summary>
		/// Both keys are marshalled as ANSI strings, and a character that cannot be mapped throws.
		/// </summary>
		public void AddSrtpKeys(string encryptionKey, string decryptionKey)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_srtp_keys(this.Handle, encryptionKey, decryptionKey));
		}

		public void AddInputCodec(Codec codec, byte payloadType)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_input_codec(this.Handle, codec, payloadType));
		}

		public void AddOutputCodec(Codec codec, byte payloadType)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_output_codec(this.Handle, codec, payloadType));
		}

		/// <summary>
		/// A null ssrc becomes has_ssrc 0 with ssrc 0, while ssrc 1234 becomes has_ssrc 1 with
		/// 1234. The returned id goes to Input, whose constructor throws if the id is
		/// uint.MaxValue.
		/// </summary>
		public IInput AddInput(MediaType mediaType, uint? ssrc)
		{
			this.AssertNotDisposed();
			uint inputId = this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_input(
				this.Handle, mediaType, Util.ToCBool(ssrc.HasValue), ssrc.GetValueOrDefault()));
			var input = new Input(this.Participant.PmxRoot, inputId, this.RemoveInput);
			this.AddInput(input);
			return input;
		}

		/// <summary>
		/// Works like AddInput, but wraps the id in a plain Output rather than an Input.
		/// </summary>
		public IOutput AddOutput(MediaType mediaType, uint? ssrc)
		{
			this.AssertNotDisposed();
			uint outputId = this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_output(
				this.Handle, mediaType, Util.ToCBool(ssrc.HasValue), ssrc.GetValueOrDefault()));
			var output = new Output(this.Participant.PmxRoot, outputId, this.RemoveOutput);
			this.AddOutput(output);
			return output;
		}

		public void AddRtxRecv(byte payloadType, byte rtxPayloadType, uint ssrc, uint rtxSsrc)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_rtx_recv(this.Handle, payloadType, rtxPayloadType, ssrc, rtxSsrc));
		}

		public void AddRtxSend(byte payloadType, byte rtxPayloadType, uint ssrc, uint rtxSsrc)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_add_rtx_send(this.Handle, payloadType, rtxPayloadType, ssrc, rtxSsrc));
		}

		public void SetMaxTxKbps(int maxTxKbps)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_set_max_tx_kbps(this.Handle, maxTxKbps));
		}

		public void SetPacingStrategy(PacingStrategy pacingStrategy, uint value)
		{
			this.AssertNotDisposed();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_set_pacing_strategy(this.Handle, pacingStrategy, value));
		}

		/// <summary>
		/// The wrapper copies each native entry into an immutable list before calling the user's
		/// callback on the engine thread. With three entries and stride S, it reads at entries,
		/// entries+S and entries+2S; zero entries gives an empty list.
		/// </summary>
		public void SetVsrCallback(Action<Vsr> callback)
		{
			this.AssertNotDisposed();

			void InnerCallback(IntPtr userData, uint ssrc, uint msi, IntPtr entries, int numEntries)
			{
				var vsrEntries = Enumerable.Range(0, numEntries)
					.Select(i => Marshal.PtrToStructure<VsrEntry>(entries + i * VsrEntrySize))
					.ToImmutableList();
				callback(new Vsr(ssrc, msi, vsrEntries));
			}

			// A single delegate instance is both handed to the engine and kept in the field, so
			// the instance the engine calls stays referenced.
			NativeCallbacks.VsrCallback innerCallback = InnerCallback;
			this.SynchronizeApiCall(() =>
			{
				NativeMethods.pmx_rtp_session_set_vsr_callback(this.Handle, innerCallback, IntPtr.Zero);
				this.vsrCallbackDelegate = innerCallback;
			});
		}

		public void SendVsr(Vsr vsr)
		{
			this.AssertNotDisposed();
			// The entries are copied to an array outside the lock. The marshaller passes the
			// array, and num_entries tells the engine its length.
			var entries = vsr.Entries.ToArray();
			this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_send_vsr(this.Handle, vsr.Ssrc, vsr.Msi, entries, entries.Length));
		}

		/// <summary>
		/// The local IP is taken from the RTP endpoint only; the RTCP endpoint contributes just its
		/// port. A nonzero native result throws InvalidOperationException naming the local IP and
		/// ports, for example with ports 5004/5005.
		/// </summary>
		private void SetPorts(RtpPortPair localPorts, RtpPortPair? remotePorts)
		{
			this.AssertNotDisposed();
			int result = this.SynchronizeApiCall(() => NativeMethods.pmx_rtp_session_set_ports(
				this.Handle,
				localPorts.Rtp.Ip.ToString(), localPorts.Rtp.Port, localPorts.Rtcp.Port,
				remotePorts?.Rtp.Ip.ToString(), remotePorts?.Rtp.Port ?? 0, remotePorts?.Rtcp.Port ?? 0));
			if (result != 0)
				throw new InvalidOperationException(FormattableString.Invariant(
					$"{this} :: Failed to bind {localPorts.Rtp.Ip}:{localPorts.Rtp.Port}/{localPorts.Rtcp.Port}"));
		}

		private static class NativeMethods
		{
			/// <summary>
			/// The IP strings are ANSI. A null remote IP is passed on as a null pointer.
			/// </summary>
			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern int pmx_rtp_session_set_ports(IntPtr sessionHandle,
				string local_ip, int local_rtp_port, int local_rtcp_port,
				string remote_ip, int remote_rtp_port, int remote_rtcp_port);

			[DllImport("pmx.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
				ExactSpelling = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
			internal static extern void pmx_rtp_session_add_srtp_keys(IntPtr sessionHandle, string enc_key, string dec_key);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_add_input_codec(IntPtr sessionHandle, Codec codec, byte pt);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_add_output_codec(IntPtr sessionHandle, Codec codec, byte pt);

			/// <summary>
			/// MediaType is passed as its underlying int, and has_ssrc is a C boolean that says
			/// whether ssrc is meaningful.
			/// </summary>
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern uint pmx_rtp_session_add_input(IntPtr sessionHandle, MediaType media_type, int has_ssrc, uint ssrc);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern uint pmx_rtp_session_add_output(IntPtr sessionHandle, MediaType media_type, int has_ssrc, uint ssrc);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_add_rtx_recv(IntPtr sessionHandle, byte pt, byte rtx_pt, uint ssrc, uint rtx_ssrc);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_add_rtx_send(IntPtr sessionHandle, byte pt, byte rtx_pt, uint ssrc, uint rtx_ssrc);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_set_max_tx_kbps(IntPtr sessionHandle, int max_tx_kbps);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_set_pacing_strategy(IntPtr sessionHandle, PacingStrategy strategy, uint value);

			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_set_vsr_callback(IntPtr sessionHandle, NativeCallbacks.VsrCallback vsr_cb, IntPtr user_data);

			/// <summary>
			/// SizeParamIndex 4 points at num_entries, which tells the marshaller how many entries
			/// the native array holds.
			/// </summary>
			[DllImport("pmx.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
			internal static extern void pmx_rtp_session_send_vsr(IntPtr sessionHandle, uint ssrc, uint msi,
				[MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 4)] VsrEntry[] entries, int num_entries);
		}
	}
}

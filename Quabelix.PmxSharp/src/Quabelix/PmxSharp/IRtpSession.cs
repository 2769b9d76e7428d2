using System;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// An RTP/RTCP session on one local port pair, sending to one remote port pair.
	/// </summary>
	public interface IRtpSession : ISession
	{
		/// <summary>
		/// Binds the local RTP and RTCP ports.
		/// </summary>
		void SetPorts(RtpPortPair localPorts);

		/// <summary>
		/// Binds the local ports and sends to the remote ones.
		/// </summary>
		void SetPorts(RtpPortPair localPorts, RtpPortPair remotePorts);

		void AddSrtpKeys(string encryptionKey, string decryptionKey);

		void AddInputCodec(Codec codec, byte payloadType);

		void AddOutputCodec(Codec codec, byte payloadType);

		/// <summary>
		/// An input for the stream with the given SSRC; null takes any SSRC.
		/// </summary>
		IInput AddInput(MediaType mediaType, uint? ssrc);

		/// <summary>
		/// An output sending with the given SSRC; null lets the engine choose.
		/// </summary>
		IOutput AddOutput(MediaType mediaType, uint? ssrc);

		void AddRtxRecv(byte payloadType, byte rtxPayloadType, uint ssrc, uint rtxSsrc);

		void AddRtxSend(byte payloadType, byte rtxPayloadType, uint ssrc, uint rtxSsrc);

		void SetMaxTxKbps(int maxTxKbps);

		void SetPacingStrategy(PacingStrategy pacingStrategy, uint value);

		/// <summary>
		/// Called, on an engine thread, for each video source request the far end sends.
		/// </summary>
		void SetVsrCallback(Action<Vsr> callback);

		void SendVsr(Vsr vsr);
	}
}

/*
 * Connects an output to an input handle for audio or video, using the given codec and connection
 * point; the extra parameters are optional.
 */
using System;

namespace Quabelix.PmxSharp
{
	public interface IOutput : IDisposable
	{
		void AudioConnect(IInputHandle fromInput, Codec outputCodec, ConnectionPoint connectionPoint,
			AudioConnectExtraParams extra = null);

		void VideoConnect(IInputHandle fromInput, Codec outputCodec, ConnectionPoint connectionPoint,
			VideoConnectExtraParams extra = null);

		void SetTagToCsrc(bool enable);
	}
}

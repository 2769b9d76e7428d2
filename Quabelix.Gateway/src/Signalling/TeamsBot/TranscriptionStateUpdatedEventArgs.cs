/*
 * Event data carrying whether transcription is on. Transcribing and NotTranscribing are shared
 * instances, which is possible because the single flag can't change after construction.
 */
using System;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
	public sealed class TranscriptionStateUpdatedEventArgs : EventArgs
	{
		public static readonly TranscriptionStateUpdatedEventArgs Transcribing = new TranscriptionStateUpdatedEventArgs(true);
		public static readonly TranscriptionStateUpdatedEventArgs NotTranscribing = new TranscriptionStateUpdatedEventArgs(false);

		public TranscriptionStateUpdatedEventArgs(
			bool isTranscribing)
		{
			IsTranscribing = isTranscribing;
		}

		public bool IsTranscribing { get; }
	}
}

/*
 * One buffer from a data output: native memory valid only while the handler runs, its running
 * time in nanoseconds and its caps in GStreamer's text form.
 */
using System;

namespace Quabelix.PmxSharp
{
	public class DataReceivedEventArgs : EventArgs
	{
		public DataReceivedEventArgs(IntPtr data, int size, ulong timeStamp, string capsString)
		{
			this.Data = data;
			this.Size = size;
			this.TimeStamp = timeStamp;
			this.CapsString = capsString;
		}

		public IntPtr Data { get; }

		public int Size { get; }

		public ulong TimeStamp { get; }

		public string CapsString { get; }
	}
}

using Microsoft.Skype.Bots.Media;
using System;
using System.Threading;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    /// <summary>
    /// A video send stream buffer.
    /// </summary>
    public class VideoSendBuffer : VideoMediaBuffer
    {
        private int disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSendBuffer"/> class.
        /// </summary>
        /// <param name="data">The unmanaged buffer data.</param>
        /// <param name="length">The length of the buffer data in bytes.</param>
        /// <param name="videoFormat">The video format.</param>
        /// <param name="timestamp">The timestamp in units of 100ns.</param>
        public VideoSendBuffer(IntPtr data, long length, VideoFormat videoFormat, long timestamp)
        {
            Data = data;
            Length = length;
            VideoFormat = videoFormat;
            Timestamp = timestamp;
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (TrySetDisposed())
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(Data);
                Data = IntPtr.Zero;
            }
        }

        private bool TrySetDisposed() =>
            Interlocked.CompareExchange(ref disposed, 1, 0) == 0;
    }
}

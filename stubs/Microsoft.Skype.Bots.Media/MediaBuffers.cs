// Stand-in for the media SDK's media buffers: native memory with its format and timestamp (100 ns
// units). Whoever holds a buffer disposes it; its properties stay readable after that.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Microsoft.Skype.Bots.Media
{
    public abstract class AudioMediaBuffer : IDisposable
    {
        protected AudioMediaBuffer()
        {
        }

        ~AudioMediaBuffer()
        {
            this.Dispose(false);
        }

        public IntPtr Data { get; protected set; }

        public long Length { get; protected set; }

        public AudioFormat AudioFormat { get; protected set; }

        public long Timestamp { get; protected set; }

        /// <summary>
        /// The media source ids of the participants speaking in this buffer.
        /// </summary>
        public uint[] ActiveSpeakers { get; protected set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }

    public abstract class VideoMediaBuffer : IDisposable
    {
        protected VideoMediaBuffer()
        {
        }

        ~VideoMediaBuffer()
        {
            this.Dispose(false);
        }

        public IntPtr Data { get; protected set; }

        public long Length { get; protected set; }

        public VideoFormat VideoFormat { get; protected set; }

        public long Timestamp { get; protected set; }

        /// <summary>
        /// The media source id of the participant the video comes from.
        /// </summary>
        public uint MediaSourceId { get; protected set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }

    /// <summary>
    /// A received buffer: a copy of what was sent, in memory of its own.
    /// </summary>
    internal sealed class ReceivedAudioBuffer : AudioMediaBuffer
    {
        private int disposed;

        public ReceivedAudioBuffer(AudioMediaBuffer sent, uint[] activeSpeakers)
        {
            this.Data = Copy(sent.Data, sent.Length);
            this.Length = sent.Length;
            this.AudioFormat = sent.AudioFormat;
            this.Timestamp = sent.Timestamp;
            this.ActiveSpeakers = activeSpeakers;
        }

        internal static IntPtr Copy(IntPtr data, long length)
        {
            var copy = Marshal.AllocHGlobal((IntPtr)length);
            unsafe
            {
                Buffer.MemoryCopy((void*)data, (void*)copy, length, length);
            }

            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
                Marshal.FreeHGlobal(this.Data);
        }
    }

    internal sealed class ReceivedVideoBuffer : VideoMediaBuffer
    {
        private int disposed;

        public ReceivedVideoBuffer(VideoMediaBuffer sent, uint mediaSourceId)
        {
            this.Data = ReceivedAudioBuffer.Copy(sent.Data, sent.Length);
            this.Length = sent.Length;
            this.VideoFormat = sent.VideoFormat;
            this.Timestamp = sent.Timestamp;
            this.MediaSourceId = mediaSourceId;
        }

        protected override void Dispose(bool disposing)
        {
            if (Interlocked.Exchange(ref this.disposed, 1) == 0)
                Marshal.FreeHGlobal(this.Data);
        }
    }
}

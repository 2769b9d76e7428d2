/*
 * Wraps a block of pooled native memory as a video send buffer without copying it, so the media
 * stack reads the pool's own memory. Disposing the buffer passes disposal on to the pool object,
 * guarded so that this happens exactly once.
 */
using System.Threading;
using Microsoft.Skype.Bots.Media;
using SkypeVideoFormat = Microsoft.Skype.Bots.Media.VideoFormat;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Teams
{
    /// <summary>
    /// Represents a video media buffer that directly references memory from a <see cref="NativeMemoryPoolService"/>.
    /// </summary>
    public class MemoryPoolVideoSendBuffer : VideoMediaBuffer
    {
        /// <summary>
        /// The pool object must stay undisposed for as long as this buffer is in use, because Data
        /// points into its memory.
        /// </summary>
        private readonly INativeMemoryPoolObject memoryPoolObject;
        private int disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryPoolVideoSendBuffer"/> class.
        /// </summary>
        /// <param name="memoryPoolObject">The <see cref="INativeMemoryPoolObject">memory pool object</see> that data buffer is referencing.</param>
        /// <param name="videoFormat">The video format of the data.</param>
        /// <param name="timeStamp">The timestamp of the data.</param>
        public MemoryPoolVideoSendBuffer(INativeMemoryPoolObject memoryPoolObject, SkypeVideoFormat videoFormat, long timeStamp = 0L)
        {
            this.memoryPoolObject = memoryPoolObject;
            // Data and Length are the pool object's own pointer and size, so the whole pooled
            // block is treated as one frame.
            Data = memoryPoolObject.MemoryPointer;
            Length = memoryPoolObject.Size;
            VideoFormat = videoFormat;
            Timestamp = timeStamp;
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The disposing flag is not checked, so the pool object is released on an explicit
            // Dispose and on the finalizer path alike.
            if (TrySetDisposed())
            {
                memoryPoolObject.Dispose();
            }
        }

        /// <summary>
        /// The atomic compare-exchange moves disposed from 0 to 1; only the call that sees 0 gets
        /// true.
        /// </summary>
        private bool TrySetDisposed() => Interlocked.CompareExchange(ref disposed, 1, 0) == 0;
    }
}

/*
 * Wraps a block of pooled native memory as an audio send buffer without copying it: Data and
 * Length come straight from the pool object. Disposing the buffer disposes the pool object once,
 * however often Dispose is called.
 */
using System.Threading;
using Microsoft.Skype.Bots.Media;
using AudioFormat = Microsoft.Skype.Bots.Media.AudioFormat;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Teams
{
    /// <summary>
    /// Represents an audio media buffer that directly references memory from a <see cref="NativeMemoryPoolService"/>.
    /// </summary>
    public class MemoryPoolAudioSendBuffer : AudioMediaBuffer
    {
        private readonly INativeMemoryPoolObject memoryPoolObject;
        /// <summary>
        /// 0 until the first Dispose and 1 after it; it is an int so that Interlocked can swap it
        /// atomically.
        /// </summary>
        private int disposed;

        public MemoryPoolAudioSendBuffer(INativeMemoryPoolObject memoryPoolObject, AudioFormat audioFormat, long timeStamp = 0L)
        {
            this.memoryPoolObject = memoryPoolObject;
            Data = memoryPoolObject.MemoryPointer;
            Length = memoryPoolObject.Size;
            AudioFormat = audioFormat;
            Timestamp = timeStamp;
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (TrySetDisposed())
            {
                memoryPoolObject.Dispose();
            }
        }

        /// <summary>
        /// Only the first caller sees 0 and gets true, so repeated or concurrent Dispose calls
        /// release the pool object just once.
        /// </summary>
        private bool TrySetDisposed() => Interlocked.CompareExchange(ref disposed, 1, 0) == 0;
    }
}

/*
 * Holds one outgoing audio frame whose bytes live in unmanaged memory, and frees that memory once
 * when the buffer is disposed. The caller allocates the block and hands it over through the
 * constructor. Because the block is released with Marshal.FreeHGlobal, it must come from
 * Marshal.AllocHGlobal. Dispose uses an atomic flag, so repeated or concurrent calls free it only
 * once.
 */
using Microsoft.Skype.Bots.Media;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// Wraps a AudioMediaBuffer with off heap data, which disposes off heap data when it is disposed.
    /// </summary>
    public class AudioSendBuffer : AudioMediaBuffer
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">The address of the unmanaged buffer.</param>
        /// <param name="length">The length of the unmanaged buffer.</param>
        /// <param name="audioFormat">The audio format.</param>
        /// <param name="timestamp">The buffer timestamp.</param>
        public AudioSendBuffer(IntPtr data, long length, AudioFormat audioFormat, long timestamp)
        {
            // The pointer is stored as given and not copied, so this buffer now owns the caller's
            // block and the caller must not free it.
            Data = data;
            Length = length;
            AudioFormat = audioFormat;
            Timestamp = timestamp;
        }

        #region Disposable members

        /// <summary>
        /// Field counter for disposed buffers.
        /// </summary>
        private int disposed;
        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // The memory is freed whether the call comes from Dispose or from a finalizer, because
            // unmanaged memory is never reclaimed by the garbage collector.
            if (TrySetDisposed())
            {
                Marshal.FreeHGlobal(Data);
                // idempotent so if Dispose(true) is called more than once, nothing will happen the second time.
                Data = IntPtr.Zero;
            }
        }

        /// <summary>
        /// In a thread safe manner determines if the buffer needs to be disposed.
        /// </summary>
        /// <returns>true if buffer needs to be disposed, otherwise false.</returns>
        private bool TrySetDisposed()
        {
            // CompareExchange atomically sets the flag from 0 to 1 and returns the old value. If
            // two threads race, one sees 0 and gets true, and the other sees 1 and gets false.
            return Interlocked.CompareExchange(ref this.disposed, 1, 0) == 0;
        }

        #endregion
    }

}

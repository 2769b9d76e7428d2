/*
 * Holds one outgoing video frame whose pixels live in unmanaged memory, and frees that memory once
 * when the buffer is disposed. The caller allocates the block and hands it over through the
 * constructor. Because the block is released with Marshal.FreeHGlobal, it must come from
 * Marshal.AllocHGlobal. An atomic flag makes repeated or concurrent Dispose calls free it only
 * once.
 */
using Microsoft.Skype.Bots.Media;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// Wraps a VideoMediaBuffer with off heap data, which disposes off heap data when it is disposed.
    /// </summary>
    public class VideoSendBuffer : VideoMediaBuffer
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data">The address of the unmanaged buffer.</param>
        /// <param name="length">The length of the unmanaged buffer.</param>
        /// <param name="videoFormat">The video format.</param>
        /// <param name="timestamp">The buffer timestamp.</param>
        public VideoSendBuffer(IntPtr data, long length, VideoFormat videoFormat, long timestamp)
        {
            // The pointer is stored as given and not copied, so the caller gives up ownership and
            // must not free or reuse the block.
            Data = data;
            Length = length;
            VideoFormat = videoFormat;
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
            // The finalizer path and the Dispose path both free the memory, since unmanaged memory
            // is never released by the garbage collector.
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
            // The flag changes from 0 to 1 atomically, and only the caller that saw 0 gets true.
            // For example, two racing threads yield one true and one false.
            return Interlocked.CompareExchange(ref this.disposed, 1, 0) == 0;
        }

        #endregion
    }

}

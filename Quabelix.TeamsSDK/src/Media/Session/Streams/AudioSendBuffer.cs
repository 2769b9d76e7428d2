/*
 * Wraps an unmanaged audio block for sending and takes ownership of it; the pointer must come from
 * Marshal.AllocHGlobal, because disposal frees it with FreeHGlobal.
 */
using System;
using Microsoft.Skype.Bots.Media;
using System.Threading;
using System.Runtime.InteropServices;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public class AudioSendBuffer : AudioMediaBuffer
    {
        private int disposed;

        public AudioSendBuffer(IntPtr data, long length, AudioFormat audioFormat, long timestamp)
        {
            this.Data = data;
            this.Length = length;
            this.AudioFormat = audioFormat;
            this.Timestamp = timestamp;
        }

        protected override void Dispose(bool disposing)
        {
            if (this.TrySetDisposed())
            {
                Marshal.FreeHGlobal(this.Data);
                this.Data = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Only the first call changes 0 to 1 and returns true, so the memory is freed once however
        /// often or concurrently Dispose runs.
        /// </summary>
        private bool TrySetDisposed() => Interlocked.CompareExchange(ref this.disposed, 1, 0) == 0;
    }
}

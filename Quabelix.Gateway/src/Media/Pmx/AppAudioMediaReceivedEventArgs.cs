/*
 * Carries one audio buffer received from the media participant: a pooled native memory object with
 * the samples, the buffer's timestamp and its sample rate.
 */
using System;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class AppAudioMediaReceivedEventArgs :
        EventArgs
    {
        public AppAudioMediaReceivedEventArgs(
            INativeMemoryPoolObject data,
            ulong timeStamp,
            int sampleRate)
        {
            Data = data;
            TimeStamp = timeStamp;
            SampleRate = sampleRate;
        }

        public INativeMemoryPoolObject Data { get; }
        public ulong TimeStamp { get; }
        public int SampleRate { get; }
    }
}

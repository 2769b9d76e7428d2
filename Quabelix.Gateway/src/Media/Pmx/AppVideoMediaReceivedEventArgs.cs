/*
 * Carries one video or presentation buffer received from a media participant. It holds a pooled
 * native memory object with the frame data, the width, height and frame rate parsed from the
 * buffer's caps, and its timestamp.
 */
using System;
using Quabelix.PmxSharp;
using Quabelix.Util.Mem;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class AppVideoMediaReceivedEventArgs :
        EventArgs
    {
        public AppVideoMediaReceivedEventArgs(
            INativeMemoryPoolObject memoryPoolObject,
            int width,
            int height,
            VideoFrameRate frameRate,
            ulong timeStamp)
        {
            Data = memoryPoolObject;
            Width = width;
            Height = height;
            FrameRate = frameRate;
            TimeStamp = timeStamp;
        }

        public INativeMemoryPoolObject Data { get; }
        public int Width { get; }
        public int Height { get; }
        public VideoFrameRate FrameRate { get; }
        public ulong TimeStamp { get; }
    }
}

/*
 * Event data that carries one received audio media buffer to subscribers; the buffer is stored as
 * given, without checks or copying.
 */
using JetBrains.Annotations;
using Microsoft.Skype.Bots.Media;
using System;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public class AudioBufferReceivedEventArgs : EventArgs
    {
        public AudioBufferReceivedEventArgs(AudioMediaBuffer audioBuffer)
        {
            this.AudioBuffer = audioBuffer;
        }

        public AudioMediaBuffer AudioBuffer {get;}
    }
}

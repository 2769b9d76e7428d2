/*
 * Turns media-stack receive events into gateway data objects. Each buffer's native bytes are
 * copied into a new managed array and the native buffer is disposed at once, so the returned data
 * does not depend on the event's buffer. A VSR event becomes a SubscriberData key.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Media.Pmx.Streamers;
using Quabelix.TeamsSDK.Media.Session.Streams;

namespace Quabelix.Gateway.Media.Teams
{
    public static class TeamsEventsHelper
    {
        public static SubscriberData GetSubscriberData(this VsrReceivedEventArgs eventArgs)
        {
            // SingleOrDefault gives null when the event has no VSR entries and throws when it has
            // more than one.
            return new SubscriberData(eventArgs.StreamIdx, (PexTag)eventArgs.Tag, eventArgs.VsrEntries.SingleOrDefault());
        }

        public static PmxVideoData GetVideoData(this MulticastVideoStreamBufferReceivedEventArgs eventArgs)
        {
            // The native length is cast to int for Marshal.Copy, so only buffers under
            // int.MaxValue bytes fit.
            var buffer = new byte[eventArgs.VideoBuffer.Length];
            Marshal.Copy(eventArgs.VideoBuffer.Data, buffer, 0, (int)eventArgs.VideoBuffer.Length);
            // The native buffer is disposed right after the copy; the managed array holds the data
            // from then on.
            eventArgs.VideoBuffer.Dispose(); //no point in using CheckedDispose
            return new PmxVideoData(buffer, eventArgs.VideoBuffer.MediaSourceId, eventArgs.RecvStreamIdx);
        }

        public static PmxAudioData GetAudioData(this AudioBufferReceivedEventArgs eventArgs)
        {
            var buffer = new byte[eventArgs.AudioBuffer.Length];
            Marshal.Copy(eventArgs.AudioBuffer.Data, buffer, 0, (int)eventArgs.AudioBuffer.Length);
            eventArgs.AudioBuffer.Dispose(); //no point in using CheckedDispose
            return new PmxAudioData(buffer, eventArgs.AudioBuffer.ActiveSpeakers);
        }

        public static PmxVideoData GetVideoData(this VideoBufferReceivedEventArgs eventArgs)
        {
            var buffer = new byte[eventArgs.VideoBuffer.Length];
            Marshal.Copy(eventArgs.VideoBuffer.Data, buffer, 0, (int)eventArgs.VideoBuffer.Length);
            eventArgs.VideoBuffer.Dispose(); //no point in using CheckedDispose
            // This receiver has a single stream, so the stream index is always 0.
            return new PmxVideoData(buffer, eventArgs.VideoBuffer.MediaSourceId, 0);
        }
    }
}

using Microsoft.Skype.Bots.Media;

namespace Quabelix.TeamsSDK.Media.Session.Streams
{
    public interface IAudioSendStream
    {
        /// <summary>
        /// Sends the buffer, which is disposed once sent or dropped.
        /// </summary>
        void SendAudioBuffer(AudioMediaBuffer audioMediaBuffer);
    }
}

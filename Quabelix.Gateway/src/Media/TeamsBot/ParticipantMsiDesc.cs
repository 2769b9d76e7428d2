namespace Quabelix.Gateway.Media.TeamsBot
{
    /// <summary>
    /// Holds the audio and video MSIs of one participant; null means there is no stream of that
    /// kind.
    /// </summary>
    public sealed class ParticipantMsiDesc
    {
        public ParticipantMsiDesc(uint? audioMsi, uint? videoMsi)
        {
            this.AudioMsi = audioMsi;
            this.VideoMsi = videoMsi;
        }

        public uint? AudioMsi { get; }
        public uint? VideoMsi { get; }
    }
}

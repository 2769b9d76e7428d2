/*
 * Holds a participant's optional audio and video MSI values; null means the value is absent.
 */
namespace Quabelix.Gateway.Media.Teams
{
    public sealed class ParticipantMsiDesc
    {
        public ParticipantMsiDesc(uint? audioMsi, uint? videoMsi)
        {
            AudioMsi = audioMsi;
            VideoMsi = videoMsi;
        }

        public uint? AudioMsi { get; }
        public uint? VideoMsi { get; }
    }
}

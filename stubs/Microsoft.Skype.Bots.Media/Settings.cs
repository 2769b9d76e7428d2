// Stand-in for the media SDK's settings objects: what the platform and each socket are created with.
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Skype.Bots.Media
{
    public class MediaPlatformSettings
    {
        public string ApplicationId { get; set; }

        public MediaPlatformInstanceSettings MediaPlatformInstanceSettings { get; set; }
    }

    public class MediaPlatformInstanceSettings
    {
        public string ServiceFqdn { get; set; }

        public string CertificateThumbprint { get; set; }

        public int InstanceInternalPort { get; set; }

        public int InstancePublicPort { get; set; }

        public IPAddress InstancePublicIPAddress { get; set; }

        public PortRange MediaPortRange { get; set; }
    }

    public class PortRange
    {
        public PortRange(uint minimum, uint maximum)
        {
            this.Minimum = minimum;
            this.Maximum = maximum;
        }

        internal uint Minimum { get; }

        internal uint Maximum { get; }
    }

    public class AudioSocketSettings
    {
        public StreamDirection StreamDirections { get; set; }

        public AudioFormat SupportedAudioFormat { get; set; }

        public string CallId { get; set; }
    }

    public class VideoSocketSettings
    {
        public StreamDirection StreamDirections { get; set; }

        public VideoColorFormat ReceiveColorFormat { get; set; }

        public IList<VideoFormat> SupportedSendVideoFormats { get; set; }

        public uint MaxConcurrentSendStreams { get; set; }

        public MediaType? MediaType { get; set; }

        public string CallId { get; set; }
    }

    public class DataSocketSettings
    {
        public string CallId { get; set; }
    }

    public class VideoSendCapability
    {
        public IList<VideoFormat> SupportedSendVideoFormats { get; set; }

        public uint MaxConcurrentSendStreams { get; set; }
    }
}

using System;
using System.Runtime.Serialization;
using Quabelix.Util;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Compares its members with their == operators, so two missing streams count as equal and a
    /// missing one never equals a present one.
    /// </summary>
    [DataContract]
    public sealed class MediaData : IEquatable<MediaData>
    {
        public MediaData(AudioData audio, VideoData video, PresentationData presentation)
        {
            Audio = audio;
            Video = video;
            Presentation = presentation;
        }

        private MediaData()
        {
        }

        [DataMember(Name = "audio")]
        public AudioData Audio { get; private set; }

        [DataMember(Name = "video")]
        public VideoData Video { get; private set; }

        [DataMember(Name = "presentation")]
        public PresentationData Presentation { get; private set; }

        public static bool operator ==(MediaData left, MediaData right) => (left is null) ? (right is null) : left.Equals(other: right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>True if the operands are unequal.</returns>
        public static bool operator !=(MediaData left, MediaData right) => !(left == right);

        public bool Equals(MediaData other)
        {
            if (other is null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }
            // Audio, video and presentation must all match for equality.
            return
                this.Audio == other.Audio &&
                this.Video == other.Video &&
                this.Presentation == other.Presentation;
        }

        public override bool Equals(object obj) => Equals(other: obj as MediaData);

        public override int GetHashCode()
        {
            // A null member is hashed in its slot by DefaultHashCodeBuilder.
            return DefaultHashCodeBuilder.Hash(this.Audio, this.Video, this.Presentation);
        }
    }
}

using System;
using Quabelix.Util;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Upper bounds on video streams for an outgoing call; the callee's MediaAnswer must stay
    /// within them.
    /// </summary>
    public sealed class MediaOffer : IEquatable<MediaOffer>
    {
        public MediaOffer(int maxVideoSendStreams, int maxVideoRecvStreams, bool allow1080p)
        {
            MaxVideoSendStreams = maxVideoSendStreams;
            MaxVideoRecvStreams = maxVideoRecvStreams;
            Allow1080p = allow1080p;
        }

        public int MaxVideoSendStreams { get; }

        public int MaxVideoRecvStreams { get; }

        public bool Allow1080p { get; }

        public static bool operator ==(MediaOffer left, MediaOffer right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(MediaOffer left, MediaOffer right)
        {
            return !(left == right);
        }

        public bool Equals(MediaOffer other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // All three bounds are compared, so offers differing only in Allow1080p are not equal.
            return MaxVideoSendStreams == other.MaxVideoSendStreams && MaxVideoRecvStreams == other.MaxVideoRecvStreams && Allow1080p == other.Allow1080p;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as MediaOffer);
        }

        public override int GetHashCode()
        {
            // Hashes two of the fields Equals compares, keeping hash and equality consistent.
            return DefaultHashCodeBuilder.Hash(MaxVideoSendStreams, MaxVideoRecvStreams);
        }
    }
}

/*
 * Holds the gateway-side form of one video size request entry: largest frame size, minimum bit
 * rate and frame rate, compared by value. It carries no payload type; RtpMediaParticipant adds one
 * when converting to the engine form and drops it when converting back.
 */
using System;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class VsrEntry : IEquatable<VsrEntry>
    {
        public VsrEntry(int maxWidth, int maxHeight, uint minBps, float fps)
        {
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            MinBps = minBps;
            Fps = fps;
        }

        public int MaxWidth { get; }
        public int MaxHeight { get; }
        public uint MinBps { get; }
        public float Fps { get; }

        public static bool operator ==(VsrEntry left, VsrEntry right)
        {
            return left is not null ? left.Equals(right) : right is null;
        }

        public static bool operator !=(VsrEntry left, VsrEntry right)
        {
            return !(left == right);
        }

        public bool Equals(VsrEntry other)
        {
            if (other is null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Fps is a float compared with ==, so 30f and 29.999999f differ. Two separately built
            // entries with NaN Fps are unequal, though one instance still equals itself through
            // the ReferenceEquals check.
            return
                MaxWidth == other.MaxWidth &&
                MaxHeight == other.MaxHeight &&
                MinBps == other.MinBps &&
                Fps == other.Fps;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VsrEntry);
        }

        /// <summary>
        /// Hashes the same four fields that Equals compares, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return DefaultHashCodeBuilder.Hash(MaxWidth, MaxHeight, MinBps, Fps);
        }
    }
}

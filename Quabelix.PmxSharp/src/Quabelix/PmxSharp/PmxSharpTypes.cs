/*
 * Declares the reason codes for state changes of inputs, outputs, MP4 sessions and pexcision
 * sessions, plus two immutable result structs that each wrap one session reason. Each struct
 * compares by its Reason alone, so ==, Equals and GetHashCode agree and two results built from the
 * same reason are interchangeable.
 */
using System;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
    public enum InputStateChangeReason
    {
        /// <summary>
        /// OK is the first member and has value zero, so a default-initialized reason reads as OK.
        /// </summary>
        OK,
        STOPPED,
        NOT_CONFIGURED,
    }

    public enum Mp4SessionStateChangedReason
    {
        OK,
        STOPPED,
    }

    /// <summary>
    /// default(Mp4SessionStateChangedResult) carries Reason OK, because OK is the enum's zero
    /// value.
    /// </summary>
    public readonly struct Mp4SessionStateChangedResult : IEquatable<Mp4SessionStateChangedResult>
    {
        public Mp4SessionStateChangedResult(Mp4SessionStateChangedReason reason)
        {
            Reason = reason;
        }

        public Mp4SessionStateChangedReason Reason { get; }

        public static bool operator ==(Mp4SessionStateChangedResult left, Mp4SessionStateChangedResult right) => left.Equals(right);
        public static bool operator !=(Mp4SessionStateChangedResult left, Mp4SessionStateChangedResult right) => !(left == right);

        public bool Equals(Mp4SessionStateChangedResult other)
        {
            return Reason == other.Reason;
        }

        public override bool Equals(object obj)
        {
            // Null and boxed values of any other type return false, including a
            // PexcisionSessionStateChangedResult with the same reason.
            return obj is Mp4SessionStateChangedResult r && Equals(r);
        }

        public override int GetHashCode()
        {
            // The hash is built from Reason only, matching Equals, so equal results always hash
            // alike.
            return
                DefaultHashCodeBuilder
                .Init
                .Hash(Reason)
                ;
        }
    }

    public enum OutputStateChangeReason
    {
        OK,
        STOPPED,
        RTMP_DISCONNECT,
    }

    public enum PexcisionSessionStateChangeReason
    {
        OK,
        STOPPED,
    }

    /// <summary>
    /// This struct mirrors Mp4SessionStateChangedResult, but the two types never compare equal to
    /// each other.
    /// </summary>
    public readonly struct PexcisionSessionStateChangedResult : IEquatable<PexcisionSessionStateChangedResult>
    {
        public PexcisionSessionStateChangedResult(PexcisionSessionStateChangeReason reason)
        {
            Reason = reason;
        }

        public PexcisionSessionStateChangeReason Reason { get; }

        public static bool operator ==(PexcisionSessionStateChangedResult left, PexcisionSessionStateChangedResult right) => left.Equals(right);
        public static bool operator !=(PexcisionSessionStateChangedResult left, PexcisionSessionStateChangedResult right) => !(left == right);

        public bool Equals(PexcisionSessionStateChangedResult other)
        {
            return Reason == other.Reason;
        }

        public override bool Equals(object obj)
        {
            return obj is PexcisionSessionStateChangedResult r && Equals(r);
        }

        public override int GetHashCode()
        {
            return
                DefaultHashCodeBuilder
                .Init
                .Hash(Reason)
                ;
        }
    }
}

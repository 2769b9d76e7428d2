using System;
using System.Runtime.Serialization;
using Quabelix.Util;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Like AudioData, but Ssrc also takes part in equality and hashing.
    /// </summary>
    [DataContract]
    public sealed class PresentationData : IEquatable<PresentationData>
    {
        public PresentationData(string address, int port, string crypto, uint ssrc)
        {
            Address = address;
            Port = port;
            Crypto = crypto;
            Ssrc = ssrc;
        }

        private PresentationData()
        {
        }

        [DataMember(Name = "address")]
        public string Address { get; private set; }

        [DataMember(Name = "port")]
        public int Port { get; private set; }

        [DataMember(Name = "crypto")]
        public string Crypto { get; private set; }

        [DataMember(Name = "ssrc")]
        public uint Ssrc { get; private set; }

        /// <summary>
        /// Null-aware so MediaData can compare a missing presentation with ==.
        /// </summary>
        public static bool operator ==(PresentationData left, PresentationData right) => (left is null) ? (right is null) : left.Equals(other: right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>True if the operands are unequal.</returns>
        public static bool operator !=(PresentationData left, PresentationData right) => !(left == right);

        /// <summary>
        /// Two streams that differ only in Ssrc are not equal.
        /// </summary>
        public bool Equals(PresentationData other)
        {
            if (other is null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }
            return
                this.Address == other.Address &&
                this.Port == other.Port &&
                this.Crypto == other.Crypto &&
                this.Ssrc == other.Ssrc;
        }

        public override bool Equals(object obj) => Equals(other: obj as PresentationData);

        public override int GetHashCode()
        {
            // Hashes the same four fields Equals compares.
            return DefaultHashCodeBuilder.Hash(this.Address, this.Port, this.Crypto, this.Ssrc);
        }
    }
}

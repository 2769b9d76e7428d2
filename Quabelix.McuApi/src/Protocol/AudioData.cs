using System;
using System.Runtime.Serialization;
using Quabelix.Util;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Value equality, so a roster or media comparison sees equal content as no change.
    /// </summary>
    [DataContract]
    public sealed class AudioData : IEquatable<AudioData>
    {
        public AudioData(string address, int port, string crypto)
        {
            Address = address;
            Port = port;
            Crypto = crypto;
        }

        private AudioData()
        {
        }

        [DataMember(Name = "address")]
        public string Address { get; private set; }

        [DataMember(Name = "port")]
        public int Port { get; private set; }

        [DataMember(Name = "crypto")]
        public string Crypto { get; private set; }

        /// <summary>
        /// Null-aware so MediaData can compare possibly null audio members with ==.
        /// </summary>
        public static bool operator ==(AudioData left, AudioData right) => (left is null) ? (right is null) : left.Equals(other: right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>True if the operands are unequal.</returns>
        public static bool operator !=(AudioData left, AudioData right) => !(left == right);

        public bool Equals(AudioData other)
        {
            if (other is null) { return false; }
            if (ReferenceEquals(this, other)) { return true; }
            return
                this.Address == other.Address &&
                this.Port == other.Port &&
                this.Crypto == other.Crypto;
        }

        public override bool Equals(object obj) => Equals(other: obj as AudioData);

        public override int GetHashCode()
        {
            // Hashes the same three fields Equals compares, keeping equal instances hash-equal.
            return DefaultHashCodeBuilder.Hash(this.Address, this.Port, this.Crypto);
        }
    }
}

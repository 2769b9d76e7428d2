using System;
using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class RecordingStateUpdateRequest : IEquatable<RecordingStateUpdateRequest>
    {
        public RecordingStateUpdateRequest(bool isRecorded)
        {
            IsRecorded = isRecorded;
        }

        private RecordingStateUpdateRequest()
        {
        }

        /// <summary>
        /// Sent on the wire as "state" even though the property is named IsRecorded.
        /// </summary>
        [DataMember(Name = "state")]
        public bool IsRecorded { get; private set; }

        public static bool operator ==(RecordingStateUpdateRequest left, RecordingStateUpdateRequest right) => (left is null) ? (right is null) : left.Equals(other: right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        /// <returns>True if the operands are unequal.</returns>
        public static bool operator !=(RecordingStateUpdateRequest left, RecordingStateUpdateRequest right) => !(left == right);

        /// <summary>
        /// Null is never equal; the reference check skips the field compare.
        /// </summary>
        public bool Equals(RecordingStateUpdateRequest other) => other is object && (ReferenceEquals(this, other) || this.IsRecorded == other.IsRecorded);

        public override bool Equals(object obj) => Equals(other: obj as RecordingStateUpdateRequest);

        /// <summary>
        /// Only two hash values are possible, which matches equality on one bool.
        /// </summary>
        public override int GetHashCode() => this.IsRecorded.GetHashCode();
    }
}

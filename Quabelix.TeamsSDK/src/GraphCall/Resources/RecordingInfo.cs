/*
 * Immutable recording state of a participant, holding a status and the initiating identity; it is
 * converted from Graph recording info and compared by value.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using MSGraph = Microsoft.Graph;

    using System.Linq;

    public sealed class RecordingInfo : System.IEquatable<RecordingInfo>
    {
        public RecordingInfo(MSGraph.RecordingStatus status, Identity initiator)
        {
            Status = status;
            Initiator = initiator;
        }

        public MSGraph.RecordingStatus Status { get; }

        public Identity Initiator { get; }
        public static bool operator == (RecordingInfo left, RecordingInfo right) => (object) left == null ? (object) right == null : left.Equals(right);

        public static bool operator != (RecordingInfo left, RecordingInfo right) => !(left == right);

        /// <summary>
        /// Null input gives null, and a missing status becomes NotRecording. The initiator is the
        /// first identity from IdentitySetHelper in user-first order, or null when the initiator
        /// set is null or empty.
        /// </summary>
        public static RecordingInfo FromMicrosoftRecordingInfo(MSGraph.RecordingInfo recordingInfo)
        {
            if (recordingInfo == null)
            {
                return null;
            }

            var initiatorIdentitySet = recordingInfo.Initiator;
            var identity = IdentitySetHelper.GetIdentities(initiatorIdentitySet).FirstOrDefault();

            return new RecordingInfo(recordingInfo.RecordingStatus ?? MSGraph.RecordingStatus.NotRecording, identity);
        }

        public bool Equals(RecordingInfo other)
        {
            // This check uses the overloaded operator and ends after one nested Equals(null) call,
            // as in MediaStream.
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Initiator is compared with the == operator on Identity, which is reference equality
            // unless Identity overloads that operator.
            return this.Status == other.Status && this.Initiator == other.Initiator;
        }

        public override bool Equals(object obj) => Equals(obj as RecordingInfo);

        public override int GetHashCode()
        {
            return Quabelix.Util.DefaultHashCodeBuilder.Hash(
                Status,
                Initiator);
        }
    }
}

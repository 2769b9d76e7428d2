/*
 * Immutable value for one participant media stream, built from a Graph MediaStream and compared by
 * all five of its fields.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources
{
    using MSGraph = Microsoft.Graph;

    public sealed class MediaStream : System.IEquatable<MediaStream>
    {
        public MediaStream(MSGraph.Modality mediaType, string label, string sourceId, MSGraph.MediaDirection direction, bool? serverMuted = null)
        {
            MediaType = mediaType;
            Label = label;
            SourceId = sourceId;
            Direction = direction;
            ServerMuted = serverMuted;
        }

        public MSGraph.Modality MediaType { get; }

        public string Label { get; }

        public string SourceId { get; }

        public MSGraph.MediaDirection Direction { get; }

        public bool? ServerMuted { get; }

        /// <summary>
        /// Casting to object keeps these checks from calling the operator again. Two nulls are
        /// equal, a null left is unequal to a non-null right, and otherwise Equals decides.
        /// </summary>
        public static bool operator == (MediaStream left, MediaStream right) => (object)left == null ? (object)right == null: left.Equals(right);

        public static bool operator != (MediaStream left, MediaStream right) => !(left == right);

        /// <summary>
        /// Returns null when the input, its media type or its direction is missing, which lets
        /// callers filter such streams out. The label, source id and server-muted flag may stay
        /// null.
        /// </summary>
        public static MediaStream FromMicrosoftGraphMediaStream(MSGraph.MediaStream mediaStream)
        {
            if (mediaStream == null)
            {
                return null;
            }
            if (!mediaStream.MediaType.HasValue)
            {
                return null;
            }
            if (!mediaStream.Direction.HasValue)
            {
                return null;
            }
            return new MediaStream(
                mediaType: mediaStream.MediaType.Value,
                label: mediaStream.Label,
                sourceId: mediaStream.SourceId,
                direction: mediaStream.Direction.Value,
                serverMuted: mediaStream.ServerMuted);
        }

        public bool Equals(MediaStream other)
        {
            // This comparison goes through the overloaded operator. For a non-null other it calls
            // other.Equals(null), which returns false at this same check, so the recursion stops
            // after one level.
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return MediaType == other.MediaType
                && Label == other.Label
                && SourceId == other.SourceId
                && Direction == other.Direction
                && ServerMuted == other.ServerMuted;
        }

        public override bool Equals(object obj) => Equals(obj as MediaStream);

        /// <summary>
        /// Hashes the same five fields that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return Quabelix.Util.DefaultHashCodeBuilder.Hash(
                MediaType,
                Label,
                SourceId,
                Direction,
                ServerMuted);
        }
    }
}

/*
 * Read-only view of a call participant: id, display name, identities, media streams, recording
 * info, and mute and lobby flags.
 */
namespace Quabelix.TeamsSDK.Graph.Call.Resources.Internal
{
    using System.Collections.Immutable;

    public interface IParticipant
    {
        string Id { get; }

        string DisplayName { get; }

        IImmutableList<Identity> Identities { get; }

        IImmutableList<MediaStream> MediaStreams { get; }

        RecordingInfo RecordingInfo { get; }

        bool IsMuted { get; }
        bool IsInLobby { get; }
    }
}

using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Body of the lobby state update, shaped like <see cref="RecordingStateUpdateRequest"/>.
    /// </summary>
    [DataContract]
    public sealed class LobbyStateUpdateRequest
    {
        public LobbyStateUpdateRequest(bool isInLobby)
        {
            IsInLobby = isInLobby;
        }

        [DataMember(Name = "state")]
        public bool IsInLobby { get; private set; }
    }
}

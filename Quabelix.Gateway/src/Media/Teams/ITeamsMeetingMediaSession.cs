/*
 * Disposable Teams meeting media session that exposes its media session description. It is given
 * an app media endpoint and told when that endpoint is ready to receive. It takes a tag-to-MSI
 * map, subscribes to or unsubscribes from one VBSS stream, and disconnects.
 */
using System;
using System.Collections.Immutable;

using Microsoft.Graph.Communications.Calls;

using Quabelix.Gateway.Media.Pmx;

namespace Quabelix.Gateway.Media.Teams
{
    public interface ITeamsMeetingMediaSession : IDisposable
    {
        IMediaSession MediaSessionDescription { get; }
        void SetAppMediaEndpoint(IAppMediaEndpoint appMediaEndpoint);
        void AppMediaEndpointReadyToReceive();

        void UpdateTagToMsiMap(IImmutableDictionary<uint, ParticipantMsiDesc> tagToMsiMap);
        void SubscribeToVbssStream(uint vbssMsi);
        void UnsubscribeFromVbssStream();

        void Disconnect();
    }
}

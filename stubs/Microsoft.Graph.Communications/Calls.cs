// Stand-in for the communications SDK's calls: the client's call collection, each call with its
// resource, participants and operations (delete, mute, unmute, screen-sharing role, keep-alive), and
// the extensions that reach them. Each operation is a signed request to the in-process Teams
// stand-in; the stand-in's changes come back as the resource and collection events.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph.Communications.Client;
using Microsoft.Graph.Communications.Resources;
using TeamsStandIn;

namespace Microsoft.Graph.Communications.Calls
{
    public interface ICall
    {
        string Id { get; }

        Guid ScenarioId { get; }

        Call Resource { get; }

        IParticipantCollection Participants { get; }

        event ResourceEventHandler<ICall, Call> OnUpdated;

        Task DeleteAsync(CancellationToken cancellationToken = default);

        Task MuteAsync(CancellationToken cancellationToken = default);

        Task UnmuteAsync(CancellationToken cancellationToken = default);

        Task ChangeScreenSharingRoleAsync(ScreenSharingRole role, CancellationToken cancellationToken = default);

        Task KeepAliveAsync(CancellationToken cancellationToken = default);
    }

    public interface ICallCollection : IEnumerable<ICall>
    {
        event CollectionEventHandler<ICallCollection, ICall> OnUpdated;

        Task<ICall> AddAsync(Call call, IMediaSession mediaSession, Guid scenarioId, CancellationToken cancellationToken = default);

        bool TryForceRemove(string id, out ICall call);
    }

    public interface IParticipant
    {
        Participant Resource { get; }

        event ResourceEventHandler<IParticipant, Participant> OnUpdated;
    }

    public interface IParticipantCollection : IEnumerable<IParticipant>
    {
        event CollectionEventHandler<IParticipantCollection, IParticipant> OnUpdated;
    }

    public static class CommunicationsClientExtensions
    {
        public static ICallCollection Calls(this ICommunicationsClient client) => ((CommunicationsClient)client).Calls;
    }

    public static class CallExtensions
    {
        /// <summary>Options of an outgoing call: whether it may pass a meeting's lobby.</summary>
        public static void SetOutgoingCallOptions(this Call call, bool lobbyBypass) => call.AdditionalData["lobbyBypass"] = lobbyBypass;
    }

    internal sealed class CallCollection : ICallCollection
    {
        private readonly CommunicationsClient client;
        private readonly ConcurrentDictionary<string, StandInCall> calls = new ConcurrentDictionary<string, StandInCall>();

        public CallCollection(CommunicationsClient client) => this.client = client;

        public event CollectionEventHandler<ICallCollection, ICall> OnUpdated;

        public async Task<ICall> AddAsync(Call call, IMediaSession mediaSession, Guid scenarioId, CancellationToken cancellationToken = default)
        {
            HttpRequestMessage request = await client.CreateRequestAsync(HttpMethod.Post, "communications/calls", call.TenantId, scenarioId).ConfigureAwait(false);
            TeamsCall teamsCall = Teams.Instance.PlaceCall(request, call, mediaSession?.Modalities, client.AppId, client.AppName);
            var added = new StandInCall(client, this, teamsCall, scenarioId);
            calls[added.Id] = added;
            OnUpdated?.Invoke(this, new CollectionEventArgs<ICall>(new[] { added }, Enumerable.Empty<ICall>()));
            teamsCall.Start();
            return added;
        }

        public bool TryForceRemove(string id, out ICall call)
        {
            bool removed = calls.TryRemove(id, out StandInCall standInCall);
            call = standInCall;
            if (removed)
            {
                OnUpdated?.Invoke(this, new CollectionEventArgs<ICall>(Enumerable.Empty<ICall>(), new[] { call }));
            }

            return removed;
        }

        public IEnumerator<ICall> GetEnumerator() => calls.Values.Cast<ICall>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class StandInCall : ICall
    {
        private readonly CommunicationsClient client;
        private readonly CallCollection collection;
        private readonly TeamsCall teamsCall;
        private readonly ParticipantCollection participants = new ParticipantCollection();

        public StandInCall(CommunicationsClient client, CallCollection collection, TeamsCall teamsCall, Guid scenarioId)
        {
            this.client = client;
            this.collection = collection;
            this.teamsCall = teamsCall;
            ScenarioId = scenarioId;
            Resource = teamsCall.Resource;
            teamsCall.Updated += TeamsCallUpdated;
            teamsCall.RosterChanged += participants.Change;
        }

        public event ResourceEventHandler<ICall, Call> OnUpdated;

        public string Id => Resource.Id;

        public Guid ScenarioId { get; }

        public Call Resource { get; private set; }

        public IParticipantCollection Participants => participants;

        public async Task DeleteAsync(CancellationToken cancellationToken = default) =>
            teamsCall.Delete(await RequestAsync(HttpMethod.Delete, string.Empty).ConfigureAwait(false));

        public async Task MuteAsync(CancellationToken cancellationToken = default) =>
            teamsCall.Mute(await RequestAsync(HttpMethod.Post, "/mute").ConfigureAwait(false), true);

        public async Task UnmuteAsync(CancellationToken cancellationToken = default) =>
            teamsCall.Mute(await RequestAsync(HttpMethod.Post, "/unmute").ConfigureAwait(false), false);

        public async Task ChangeScreenSharingRoleAsync(ScreenSharingRole role, CancellationToken cancellationToken = default) =>
            teamsCall.ChangeScreenSharingRole(await RequestAsync(HttpMethod.Post, "/changeScreenSharingRole").ConfigureAwait(false), role);

        public async Task KeepAliveAsync(CancellationToken cancellationToken = default) =>
            teamsCall.KeepAlive(await RequestAsync(HttpMethod.Post, "/keepAlive").ConfigureAwait(false));

        private Task<HttpRequestMessage> RequestAsync(HttpMethod method, string action) =>
            client.CreateRequestAsync(method, "communications/calls/" + Id + action, Resource.TenantId, ScenarioId);

        private void TeamsCallUpdated(Call oldResource, Call newResource)
        {
            Resource = newResource;
            OnUpdated?.Invoke(this, new ResourceEventArgs<Call>(oldResource, newResource));
            if (newResource.State == CallState.Terminated)
            {
                collection.TryForceRemove(Id, out _);
            }
        }
    }

    internal sealed class ParticipantCollection : IParticipantCollection
    {
        private readonly ConcurrentDictionary<string, StandInParticipant> participants = new ConcurrentDictionary<string, StandInParticipant>();

        public event CollectionEventHandler<IParticipantCollection, IParticipant> OnUpdated;

        public void Change(IReadOnlyList<Participant> added, IReadOnlyList<Participant> updated, IReadOnlyList<Participant> removed)
        {
            var addedParticipants = added.Select(resource => participants[resource.Id] = new StandInParticipant(resource)).ToList();
            var removedParticipants = removed.Select(resource => participants.TryRemove(resource.Id, out StandInParticipant participant) ? participant : null)
                .Where(participant => participant != null)
                .ToList();
            if (addedParticipants.Count + removedParticipants.Count > 0)
            {
                OnUpdated?.Invoke(this, new CollectionEventArgs<IParticipant>(addedParticipants, removedParticipants));
            }

            foreach (Participant resource in updated)
            {
                if (participants.TryGetValue(resource.Id, out StandInParticipant participant))
                {
                    participant.Update(resource);
                }
            }
        }

        public IEnumerator<IParticipant> GetEnumerator() => participants.Values.Cast<IParticipant>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class StandInParticipant : IParticipant
    {
        public StandInParticipant(Participant resource) => Resource = resource;

        public event ResourceEventHandler<IParticipant, Participant> OnUpdated;

        public Participant Resource { get; private set; }

        public void Update(Participant resource)
        {
            Participant old = Resource;
            Resource = resource;
            OnUpdated?.Invoke(this, new ResourceEventArgs<Participant>(old, resource));
        }
    }
}

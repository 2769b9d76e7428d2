// Stand-in MCU: the conferencing node's client API the gateway calls, over HTTPS on 127.0.0.1, under
// /api/client/v2/conferences/<alias>/: request_token, refresh_token, release_token and
// participants/<uuid>/calls/<uuid>/{roster,disconnect,recording,lobby,transcription}. It keeps the
// participants the node has offered to the gateway, their tokens and roster tags, and records every
// request it gets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace McuStandIn
{
    /// <summary>
    /// A call the node has offered to the gateway (one participant of a conference).
    /// </summary>
    public sealed class Participant
    {
        internal Participant(string uuid, string conferenceAlias, string displayName, string token)
        {
            Uuid = uuid;
            ConferenceAlias = conferenceAlias;
            DisplayName = displayName;
            Token = token;
        }

        public string Uuid { get; }
        public string ConferenceAlias { get; }
        public string DisplayName { get; }

        /// <summary>
        /// The token the gateway must send now; null once released.
        /// </summary>
        public string? Token { get; internal set; }

        /// <summary>
        /// The gateway's media, from its request_token.
        /// </summary>
        public JToken? GatewayMedia { get; internal set; }

        public bool Disconnected { get; internal set; }
        public bool? Recording { get; internal set; }
        public bool? InLobby { get; internal set; }
        public bool? Transcribing { get; internal set; }

        /// <summary>
        /// Teams participant id to tag, as the roster updates left it.
        /// </summary>
        public Dictionary<string, uint> RosterTags { get; } = new Dictionary<string, uint>();
    }

    /// <summary>
    /// One request the node got, with its answer.
    /// </summary>
    public sealed class ReceivedRequest
    {
        public string ConferenceAlias { get; internal set; } = "";
        public string? ParticipantUuid { get; internal set; }
        public string Resource { get; internal set; } = "";
        public string? Token { get; internal set; }
        public JToken? Body { get; internal set; }
        public int Status { get; internal set; }
        public string Response { get; internal set; } = "";

        public override string ToString() =>
            $"{(ConferenceAlias.Length == 0 ? "" : ConferenceAlias + "/")}{(ParticipantUuid == null ? "" : ParticipantUuid + "/")}{Resource} {Body?.ToString(Newtonsoft.Json.Formatting.None)} -> {Status} {Response}";
    }

    public sealed class McuServer : IDisposable
    {
        private const string ConferencesPrefix = "/api/client/v2/conferences/";

        private readonly object sync = new object();
        private readonly List<Participant> participants = new List<Participant>();
        private readonly List<ReceivedRequest> requests = new List<ReceivedRequest>();
        private readonly Dictionary<string, uint> nextTag = new Dictionary<string, uint>();
        private readonly LoopbackHttpServer server;
        private readonly int tokenExpires;
        private int eventSequence;

        public McuServer(X509Certificate2 certificate, int port = 0, int tokenExpires = 120)
        {
            Certificate = certificate;
            this.tokenExpires = tokenExpires;
            server = new LoopbackHttpServer(Handle, port, certificate);
        }

        public X509Certificate2 Certificate { get; }
        public int Port => server.Port;

        /// <summary>
        /// What the gateway puts in front of /api/client/v2/...
        /// </summary>
        public string NodeAddress => "127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// First of the node's media ports (audio, video, presentation on this and the next even ports).
        /// </summary>
        public int MediaBasePort { get; set; } = 40000;

        /// <summary>
        /// Raised after a request was answered (on the connection's thread).
        /// </summary>
        public event Action<ReceivedRequest>? RequestAnswered;

        public IReadOnlyList<ReceivedRequest> Requests
        {
            get { lock (sync) { return requests.ToList(); } }
        }

        public Participant? FindParticipant(string uuid)
        {
            lock (sync) { return participants.FirstOrDefault(p => p.Uuid == uuid); }
        }

        /// <summary>
        /// Offers a new call to the gateway: registers the participant with a first token and returns
        /// the body of the gateway's "incoming" request.
        /// </summary>
        public JObject NewCall(string conferenceAlias, string localAlias, string tenantId, string calledDeviceType,
            string remoteAlias, string remoteDisplayName)
        {
            var participant = new Participant(Guid.NewGuid().ToString(), conferenceAlias, remoteDisplayName, NewToken());
            lock (sync) { participants.Add(participant); }

            return new JObject
            {
                ["conference_alias"] = conferenceAlias,
                ["local_alias"] = localAlias,
                ["remote_alias"] = remoteAlias,
                ["remote_display_name"] = remoteDisplayName,
                ["service_type"] = "gateway",
                ["token"] = participant.Token,
                ["media"] = new JObject
                {
                    ["audio"] = new JObject { ["address"] = "127.0.0.1", ["port"] = MediaBasePort, ["crypto"] = NewCrypto() },
                    ["video"] = new JObject
                    {
                        ["address"] = "127.0.0.1", ["port"] = MediaBasePort + 2, ["crypto"] = NewCrypto(),
                        ["ssrcs"] = new JArray(1000, 1100, 1200), ["allow1080p"] = true,
                    },
                    ["presentation"] = new JObject { ["address"] = "127.0.0.1", ["port"] = MediaBasePort + 4, ["crypto"] = NewCrypto(), ["ssrc"] = 2000 },
                },
                ["participant_uuid"] = participant.Uuid,
                ["node_address"] = NodeAddress,
                ["tenant_id"] = tenantId,
                ["treat_as_trusted"] = true,
                ["called_device_type"] = calledDeviceType,
                ["enable_studio_sound"] = false,
            };
        }

        /// <summary>
        /// The body of the gateway's "events" request: one event, numbered, with its payload.
        /// </summary>
        public JObject NewEvents(string participantUuid, string eventType, JObject? payload = null)
        {
            int sequence = Interlocked.Increment(ref eventSequence);
            return new JObject
            {
                ["participant_uuid"] = participantUuid,
                ["events"] = new JArray { new JArray(eventType, sequence, payload ?? new JObject()) },
            };
        }

        /// <summary>
        /// Waits until the <paramref name="occurrence"/>th request for <paramref name="resource"/> (for
        /// one participant's call, or any) has been answered.
        /// </summary>
        public ReceivedRequest WaitFor(string resource, string? participantUuid = null, int occurrence = 1, int timeoutMs = 10000)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (sync)
            {
                while (true)
                {
                    ReceivedRequest? found = requests.Where(r => r.Resource == resource && (participantUuid == null || r.ParticipantUuid == participantUuid)).Skip(occurrence - 1).FirstOrDefault();
                    if (found != null)
                    {
                        return found;
                    }

                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(sync, left))
                    {
                        throw new TimeoutException("The MCU stand-in got no " + resource + " request (#" + occurrence + ")");
                    }
                }
            }
        }

        public void Dispose() => server.Dispose();

        private StubResponse Handle(StubRequest message)
        {
            var received = new ReceivedRequest
            {
                Token = message.Header("token"),
                Body = message.Body.Length > 0 ? JToken.Parse(message.BodyText) : null,
            };

            string path = message.Path;
            string[] segments = path.StartsWith(ConferencesPrefix, StringComparison.Ordinal)
                ? path.Substring(ConferencesPrefix.Length).Split('/')
                : new string[0];

            JToken? result = null;
            int status = 404;
            lock (sync)
            {
                if (message.Method == "POST" && segments.Length == 2)
                {
                    received.ConferenceAlias = segments[0];
                    received.Resource = segments[1];
                    Participant? participant = participants.FirstOrDefault(p =>
                        p.ConferenceAlias == received.ConferenceAlias && p.Token != null && p.Token == received.Token);
                    received.ParticipantUuid = participant?.Uuid;
                    (status, result) = participant == null ? (403, (JToken)"Invalid token") : HandleConference(received, participant);
                }
                else if (message.Method == "POST" && segments.Length == 6 && segments[1] == "participants" && segments[3] == "calls" && segments[2] == segments[4])
                {
                    received.ConferenceAlias = segments[0];
                    received.ParticipantUuid = segments[2];
                    received.Resource = segments[5];
                    Participant? participant = participants.FirstOrDefault(p =>
                        p.ConferenceAlias == received.ConferenceAlias && p.Uuid == received.ParticipantUuid);
                    (status, result) = participant == null || participant.Token == null || participant.Token != received.Token
                        ? (403, (JToken)"Invalid token")
                        : HandleCall(received, participant);
                }
                else
                {
                    received.Resource = path;
                    result = "Not found";
                }

                received.Status = status;
                received.Response = new JObject
                {
                    ["status"] = status == 200 ? "success" : "failed",
                    ["result"] = result,
                }.ToString(Newtonsoft.Json.Formatting.None);
                requests.Add(received);
                Monitor.PulseAll(sync);
            }

            return new StubResponse(received.Status, "application/json", Encoding.UTF8.GetBytes(received.Response)) { Sent = () => RequestAnswered?.Invoke(received) };
        }

        private (int, JToken?) HandleConference(ReceivedRequest request, Participant participant)
        {
            switch (request.Resource)
            {
                case "request_token":
                    participant.GatewayMedia = request.Body?["media"];
                    participant.Token = NewToken();
                    return (200, new JObject
                    {
                        ["token"] = participant.Token,
                        ["expires"] = tokenExpires,
                        ["role"] = "HOST",
                        ["participant_uuid"] = participant.Uuid,
                        ["display_name"] = participant.DisplayName,
                        ["version"] = new JObject { ["pseudo_version"] = "1", ["version_id"] = "1" },
                    });
                case "refresh_token":
                    participant.Token = NewToken();
                    return (200, new JObject { ["token"] = participant.Token, ["expires"] = tokenExpires, ["role"] = "HOST" });
                case "release_token":
                    participant.Token = null;
                    return (200, true);
                default:
                    return (404, "Not found");
            }
        }

        private (int, JToken?) HandleCall(ReceivedRequest request, Participant participant)
        {
            switch (request.Resource)
            {
                case "roster":
                    return (200, ApplyRoster(participant, request.Body?["roster"]));
                case "disconnect":
                    participant.Disconnected = true;
                    return (200, null);
                case "recording":
                    participant.Recording = (bool?)request.Body?["state"];
                    return (200, null);
                case "lobby":
                    participant.InLobby = (bool?)request.Body?["state"];
                    return (200, null);
                case "transcription":
                    participant.Transcribing = (bool?)request.Body?["state"];
                    return (200, null);
                default:
                    return (404, "Not found");
            }
        }

        /// <summary>
        /// Added participants get the conference's next tag, deleted ones lose theirs; the answer maps
        /// every participant still in the roster to its tag.
        /// </summary>
        private JArray ApplyRoster(Participant participant, JToken? roster)
        {
            foreach (JToken added in roster?["add"] ?? new JArray())
            {
                string id = (string)added["id"]!;
                if (!participant.RosterTags.ContainsKey(id))
                {
                    nextTag.TryGetValue(participant.ConferenceAlias, out uint tag);
                    nextTag[participant.ConferenceAlias] = ++tag;
                    participant.RosterTags[id] = tag;
                }
            }

            foreach (JToken deleted in roster?["delete"] ?? new JArray())
            {
                participant.RosterTags.Remove((string)deleted["id"]!);
            }

            return new JArray(participant.RosterTags.Select(x => new JObject { ["id"] = x.Key, ["tag"] = x.Value }));
        }

        private static string NewToken() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// An SDES key in the form the gateway makes its own: AES-256-GCM, 32 key and 12 salt bytes.
        /// </summary>
        private static string NewCrypto()
        {
            var key = new byte[44];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
            }

            return "AEAD_AES_256_GCM inline:" + Convert.ToBase64String(key);
        }
    }
}

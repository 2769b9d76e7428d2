// Teams stand-in: one call of an application. It is established shortly after it is started; its roster
// is the application's own participant and, once that is out of the lobby, the meeting's participants
// from the directory (plus a recording participant while the meeting records), or the called user.
// Directory changes, mute, screen-sharing role and lobby admission change the roster; deleting the
// call or removing its meeting (or user) from the directory terminates it. Changes are raised in order
// on a background task, as notifications arrive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace TeamsStandIn
{
    public sealed class TeamsCall
    {
        // The application id the stand-in's recording participant carries.
        private static readonly string RecorderApplicationId = new Guid("5a5c9a3e-6c1a-4c8e-9b52-3a1f1c0e7d11").ToString();

        private readonly object sync = new object();
        private readonly Teams teams;
        private readonly string meetingId;
        private readonly string userId;
        private readonly Modality[] modalities;
        private readonly string appId;
        private readonly string appName;
        private readonly Identity guest;
        private readonly bool lobbyBypass;
        private readonly Dictionary<string, Participant> roster = new Dictionary<string, Participant>();
        private readonly Dictionary<string, int> sourceNumbers = new Dictionary<string, int>();
        private Task delivery = Task.CompletedTask;
        private TeamsDirectory directory;
        private int directoryVersion;
        private bool muted;
        private ScreenSharingRole role = ScreenSharingRole.Viewer;

        internal TeamsCall(Teams teams, Call call, string meetingId, string userId, IEnumerable<Modality> modalities, string appId, string appName)
        {
            this.teams = teams;
            this.meetingId = meetingId;
            this.userId = userId;
            this.modalities = (modalities ?? new[] { Modality.Audio }).ToArray();
            this.appId = appId;
            this.appName = appName;
            guest = call.Source?.Identity?.GetGuest();
            lobbyBypass = call.AdditionalData.TryGetValue("lobbyBypass", out object bypass) && true.Equals(bypass);
            directory = teams.Load();

            Resource = Copy(call);
            Resource.Id = Guid.NewGuid().ToString();
            Resource.State = CallState.Establishing;
            Resource.Direction = CallDirection.Outgoing;
            Resource.MyParticipantId = Guid.NewGuid().ToString();
            Resource.CallChainId = Guid.NewGuid().ToString();
        }

        /// <summary>Old and new call resource.</summary>
        public event Action<Call, Call> Updated;

        /// <summary>Added, updated and removed participants (their new resources).</summary>
        public event Action<IReadOnlyList<Participant>, IReadOnlyList<Participant>, IReadOnlyList<Participant>> RosterChanged;

        public Call Resource { get; private set; }

        /// <summary>Starts establishing: after a moment, as the service answers, the call is established.</summary>
        public void Start() =>
            Task.Delay(300).ContinueWith(_ =>
            {
                lock (sync)
                {
                    if (Resource.State == CallState.Establishing)
                    {
                        SetState(CallState.Established, null);
                        Refresh();
                    }
                }
            });

        public void Delete(HttpRequestMessage request)
        {
            Teams.Authorize(request);
            lock (sync)
            {
                ThrowIfTerminated();
                Terminate(new ResultInfo { Code = 200, Subcode = 0, Message = "The call was ended by the application." });
            }
        }

        /// <summary>
        /// Takes effect at once and returns no operation. Graph's mute action answers with a
        /// muteParticipantOperation.
        /// </summary>
        public void Mute(HttpRequestMessage request, bool mute)
        {
            Teams.Authorize(request);
            lock (sync)
            {
                ThrowIfTerminated();
                muted = mute;
                Refresh();
            }
        }

        public void ChangeScreenSharingRole(HttpRequestMessage request, ScreenSharingRole newRole)
        {
            Teams.Authorize(request);
            lock (sync)
            {
                ThrowIfTerminated();
                role = newRole;
                Refresh();
            }
        }

        public void KeepAlive(HttpRequestMessage request)
        {
            Teams.Authorize(request);
            lock (sync)
            {
                ThrowIfTerminated();
            }
        }

        internal void Follow(TeamsDirectory newDirectory, int version)
        {
            lock (sync)
            {
                if (version <= directoryVersion || Resource.State == CallState.Terminated)
                {
                    return;
                }

                directory = newDirectory;
                directoryVersion = version;
                if (meetingId != null ? directory.FindMeeting(meetingId) == null : directory.FindUser(userId) == null)
                {
                    Terminate(new ResultInfo { Code = 410, Subcode = 0, Message = meetingId != null ? "The meeting was removed." : "The user was removed." });
                }
                else if (Resource.State == CallState.Established)
                {
                    Refresh();
                }
            }
        }

        private void ThrowIfTerminated()
        {
            if (Resource.State == CallState.Terminated)
            {
                throw new ServiceException(new Error { Code = "itemNotFound", Message = "Call " + Resource.Id + " does not exist." }, HttpStatusCode.NotFound);
            }
        }

        private void Terminate(ResultInfo resultInfo)
        {
            SetState(CallState.Terminated, resultInfo);
            teams.Remove(this);
        }

        private void SetState(CallState state, ResultInfo resultInfo)
        {
            Call old = Resource;
            Resource = Copy(old);
            Resource.State = state;
            Resource.ResultInfo = resultInfo;
            Call updated = Resource;
            Deliver(() => Updated?.Invoke(old, updated));
        }

        // Works out the roster the call should have now and raises the difference to the last one.
        private void Refresh()
        {
            var serializer = new Serializer();
            Dictionary<string, Participant> wanted = WantedRoster().ToDictionary(participant => participant.Id);
            var added = wanted.Values.Where(participant => !roster.ContainsKey(participant.Id)).ToList();
            var removed = roster.Values.Where(participant => !wanted.ContainsKey(participant.Id)).ToList();
            var updated = wanted.Values
                .Where(participant => roster.TryGetValue(participant.Id, out Participant old) && serializer.SerializeObject(old) != serializer.SerializeObject(participant))
                .ToList();

            roster.Clear();
            foreach (Participant participant in wanted.Values)
            {
                roster.Add(participant.Id, participant);
            }

            if (added.Count + updated.Count + removed.Count > 0)
            {
                Deliver(() => RosterChanged?.Invoke(added, updated, removed));
            }
        }

        private IEnumerable<Participant> WantedRoster()
        {
            DirectoryMeeting meeting = meetingId == null ? null : directory.FindMeeting(meetingId);
            bool inLobby = meeting != null && meeting.Lobby && !lobbyBypass;

            var self = new IdentitySet { Application = new Identity { Id = appId, DisplayName = appName } };
            if (guest != null)
            {
                self.SetGuest(guest);
            }

            var selfStreams = new List<MediaStream>();
            if (modalities.Contains(Modality.Audio))
            {
                selfStreams.Add(Stream(Resource.MyParticipantId, Modality.Audio, MediaDirection.SendReceive));
            }

            if (modalities.Contains(Modality.Video))
            {
                selfStreams.Add(Stream(Resource.MyParticipantId, Modality.Video, MediaDirection.SendReceive));
            }

            if (modalities.Contains(Modality.VideoBasedScreenSharing))
            {
                selfStreams.Add(Stream(Resource.MyParticipantId, Modality.VideoBasedScreenSharing, role == ScreenSharingRole.Sharer ? MediaDirection.SendOnly : MediaDirection.ReceiveOnly));
            }

            yield return MakeParticipant(Resource.MyParticipantId, self, selfStreams, muted, inLobby, null);

            if (meeting == null)
            {
                DirectoryUser user = directory.FindUser(userId);
                yield return MakeParticipant(user.Id, new IdentitySet { User = new Identity { Id = user.Id, DisplayName = user.DisplayName } }, SendingStreams(user.Id, false), false, false, null);
                yield break;
            }

            if (inLobby)
            {
                // Waiting in the lobby, the application sees nobody else.
                yield break;
            }

            foreach (DirectoryParticipant member in meeting.Participants)
            {
                var identity = new IdentitySet();
                if (member.User != null)
                {
                    identity.User = new Identity { Id = member.User, DisplayName = directory.FindUser(member.User)?.DisplayName ?? member.DisplayName };
                }
                else if (member.Application != null)
                {
                    identity.Application = new Identity { Id = member.Application, DisplayName = member.DisplayName };
                }
                else
                {
                    identity.SetGuest(new Identity { Id = member.Id, DisplayName = member.Guest ?? member.DisplayName });
                }

                yield return MakeParticipant(member.Id, identity, SendingStreams(member.Id, member.Sharing), member.Muted, member.InLobby, null);
            }

            if (meeting.Recording)
            {
                string recorderId = "recorder-" + meeting.Id;
                DirectoryUser organizer = directory.FindUser(meeting.Organizer);
                yield return MakeParticipant(
                    recorderId,
                    new IdentitySet { Application = new Identity { Id = RecorderApplicationId, DisplayName = "Recording" } },
                    new[] { Stream(recorderId, Modality.Audio, MediaDirection.ReceiveOnly), Stream(recorderId, Modality.Video, MediaDirection.ReceiveOnly) },
                    false,
                    false,
                    new RecordingInfo
                    {
                        RecordingStatus = RecordingStatus.Recording,
                        Initiator = new IdentitySet { User = new Identity { Id = meeting.Organizer, DisplayName = organizer?.DisplayName } },
                    });
            }
        }

        private IEnumerable<MediaStream> SendingStreams(string participantId, bool sharing)
        {
            yield return Stream(participantId, Modality.Audio, MediaDirection.SendReceive);
            yield return Stream(participantId, Modality.Video, MediaDirection.SendReceive);
            if (sharing)
            {
                yield return Stream(participantId, Modality.VideoBasedScreenSharing, MediaDirection.SendOnly);
            }
        }

        // Media source ids are numbers, fixed per participant and kind for the life of the call.
        private MediaStream Stream(string participantId, Modality kind, MediaDirection direction)
        {
            if (!sourceNumbers.TryGetValue(participantId, out int number))
            {
                number = sourceNumbers.Count + 1;
                sourceNumbers.Add(participantId, number);
            }

            return new MediaStream
            {
                MediaType = kind,
                Direction = direction,
                Label = kind.ToString(),
                SourceId = (number * 10 + (int)kind).ToString(),
                ServerMuted = false,
            };
        }

        private static Participant MakeParticipant(string id, IdentitySet identity, IEnumerable<MediaStream> streams, bool isMuted, bool isInLobby, RecordingInfo recordingInfo) =>
            new Participant
            {
                Id = id,
                Info = new ParticipantInfo { Identity = identity },
                MediaStreams = streams.ToList(),
                IsMuted = isMuted,
                IsInLobby = isInLobby,
                RecordingInfo = recordingInfo,
            };

        private static Call Copy(Call call) =>
            new Call
            {
                Id = call.Id,
                TenantId = call.TenantId,
                Subject = call.Subject,
                ChatInfo = call.ChatInfo,
                MeetingInfo = call.MeetingInfo,
                Source = call.Source,
                Targets = call.Targets,
                State = call.State,
                Direction = call.Direction,
                ResultInfo = call.ResultInfo,
                MyParticipantId = call.MyParticipantId,
                CallChainId = call.CallChainId,
                Transcription = call.Transcription,
                AdditionalData = new Dictionary<string, object>(call.AdditionalData),
            };

        private void Deliver(Action raise) => delivery = delivery.ContinueWith(_ => raise(), TaskScheduler.Default);
    }
}

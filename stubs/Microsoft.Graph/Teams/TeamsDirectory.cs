// Teams stand-in: the directory it serves, read from a JSON file: users (id, mail, display name, photo
// file relative to the directory file) and meetings (id, VTC id, tenant, subject, organizer user id,
// lobby on/off, recording on/off, participants). A participant is a user (by id), a guest (by display
// name) or an application (by id, with a display name), may wait in the lobby, be muted or share
// its screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace TeamsStandIn
{
    internal sealed class TeamsDirectory
    {
        public List<DirectoryUser> Users { get; set; } = new List<DirectoryUser>();

        public List<DirectoryMeeting> Meetings { get; set; } = new List<DirectoryMeeting>();

        [JsonIgnore]
        public string Folder { get; private set; }

        public static TeamsDirectory Parse(string json, string folder)
        {
            TeamsDirectory directory = JsonConvert.DeserializeObject<TeamsDirectory>(json) ?? new TeamsDirectory();
            directory.Folder = folder;
            return directory;
        }

        public DirectoryUser FindUser(string idOrMail) =>
            Users.FirstOrDefault(user => string.Equals(user.Id, idOrMail, StringComparison.OrdinalIgnoreCase) ||
                                         string.Equals(user.Mail, idOrMail, StringComparison.OrdinalIgnoreCase));

        public DirectoryMeeting FindMeeting(string meetingId) => Meetings.FirstOrDefault(meeting => meeting.Id == meetingId);

        public string PhotoPath(DirectoryUser user) => string.IsNullOrEmpty(user.Photo) ? null : Path.Combine(Folder, user.Photo);
    }

    internal sealed class DirectoryUser
    {
        public string Id { get; set; }

        public string Mail { get; set; }

        public string DisplayName { get; set; }

        public string Photo { get; set; }
    }

    internal sealed class DirectoryMeeting
    {
        public string Id { get; set; }

        public string VtcId { get; set; }

        public string TenantId { get; set; }

        public string Subject { get; set; }

        public string Organizer { get; set; }

        public bool Lobby { get; set; }

        public bool Recording { get; set; }

        public List<DirectoryParticipant> Participants { get; set; } = new List<DirectoryParticipant>();

        // The chat thread a meeting's calls are joined by.
        [JsonIgnore]
        public string ThreadId => "19:meeting_" + Id + "@thread.v2";
    }

    internal sealed class DirectoryParticipant
    {
        public string Id { get; set; }

        public string User { get; set; }

        public string Guest { get; set; }

        public string Application { get; set; }

        public string DisplayName { get; set; }

        public bool InLobby { get; set; }

        public bool Muted { get; set; }

        public bool Sharing { get; set; }
    }
}

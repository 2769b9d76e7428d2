// Teams stand-in: the in-process service behind the Graph and communications SDK stand-ins. It reads
// its directory from the JSON file named by the appSettings key "TeamsStandInDirectory" (relative to
// the program's folder), answers the Graph requests the project makes (online meetings by VTC id,
// users by id or mail, user photos), places calls, and while calls run follows the directory file so
// that changes there reach the calls. Every request must carry a bearer token.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;

namespace TeamsStandIn
{
    public sealed class Teams
    {
        private static readonly Lazy<Teams> LazyInstance = new Lazy<Teams>(() => new Teams(ConfigurationManager.AppSettings["TeamsStandInDirectory"]));

        private static readonly Regex VtcIdFilter = new Regex(@"^VideoTeleconferenceId eq '((?:[^']|'')*)'$", RegexOptions.IgnoreCase);

        private readonly object sync = new object();
        private readonly string path;
        private readonly List<TeamsCall> calls = new List<TeamsCall>();
        private readonly Timer followTimer;
        private string followedText;
        private int followedVersion;

        private Teams(string setting)
        {
            if (!string.IsNullOrEmpty(setting))
            {
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting);
            }

            followTimer = new Timer(_ => Follow());
        }

        public static Teams Instance => LazyInstance.Value;

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            if (!IsAuthorized(request))
            {
                return Task.FromResult(ErrorResponse(HttpStatusCode.Unauthorized, "InvalidAuthenticationToken", "Access token is empty."));
            }

            TeamsDirectory directory = Load();
            string[] segments = request.RequestUri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            int n = segments.Length;

            if (request.Method == HttpMethod.Get && n >= 2 && segments[n - 2] == "communications" && segments[n - 1] == "onlineMeetings")
            {
                string filter = ParseQuery(request.RequestUri.Query, "$filter");
                Match match = VtcIdFilter.Match(filter ?? string.Empty);
                if (!match.Success)
                {
                    return Task.FromResult(ErrorResponse(HttpStatusCode.BadRequest, "BadRequest", "Only a filter on VideoTeleconferenceId is served."));
                }

                string vtcId = match.Groups[1].Value.Replace("''", "'");
                var meetings = directory.Meetings.Where(meeting => meeting.VtcId == vtcId).Select(meeting => ToOnlineMeeting(directory, meeting));
                return Task.FromResult(JsonResponse(new { value = meetings }));
            }

            if (request.Method == HttpMethod.Get && n >= 2 && segments[n - 2] == "users")
            {
                DirectoryUser user = directory.FindUser(segments[n - 1]);
                // The user carries only Id, DisplayName and Mail. Microsoft Graph's default user
                // answer also fills properties such as given name, surname and job title.
                return Task.FromResult(user == null
                    ? ErrorResponse(HttpStatusCode.NotFound, "Request_ResourceNotFound", "User '" + segments[n - 1] + "' does not exist.")
                    : JsonResponse(new User { Id = user.Id, DisplayName = user.DisplayName, Mail = user.Mail }));
            }

            if (request.Method == HttpMethod.Get && n >= 4 && segments[n - 4] == "users" && segments[n - 2] == "photo" && segments[n - 1] == "$value")
            {
                DirectoryUser user = directory.FindUser(segments[n - 3]);
                string photo = user == null ? null : directory.PhotoPath(user);
                if (photo == null || !File.Exists(photo))
                {
                    return Task.FromResult(ErrorResponse(HttpStatusCode.NotFound, "ImageNotFound", "The photo wasn't found."));
                }

                var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(photo)) };
                // The photo is always labelled image/jpeg, whatever the file holds. Microsoft
                // Graph gives the stored photo's own content type.
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                return Task.FromResult(response);
            }

            return Task.FromResult(ErrorResponse(HttpStatusCode.NotFound, "UnknownRequest", request.Method + " " + request.RequestUri.AbsolutePath + " is not served."));
        }

        /// <summary>
        /// Places a call for an application: a meeting call (joined by the chat thread of a meeting of the
        /// call's tenant) or a call to one user (the call's only target). The call starts establishing; its
        /// changes are raised once <see cref="TeamsCall.Start"/> is called.
        /// </summary>
        public TeamsCall PlaceCall(HttpRequestMessage request, Call call, IEnumerable<Modality> modalities, string appId, string appName)
        {
            Authorize(request);
            TeamsDirectory directory = Load();

            TeamsCall teamsCall;
            if (call.ChatInfo != null)
            {
                // The meeting is found by chat thread and tenant alone. The call's MeetingInfo,
                // which Graph expects for joining a scheduled meeting, is not read.
                DirectoryMeeting meeting = directory.Meetings.FirstOrDefault(m => m.ThreadId == call.ChatInfo.ThreadId && m.TenantId == call.TenantId);
                if (meeting == null)
                {
                    throw new ServiceException(new Error { Code = "itemNotFound", Message = "No meeting of tenant " + call.TenantId + " has thread " + call.ChatInfo.ThreadId + "." }, HttpStatusCode.NotFound);
                }

                teamsCall = new TeamsCall(this, call, meeting.Id, null, modalities, appId, appName);
            }
            else
            {
                string userId = call.Targets?.FirstOrDefault()?.Identity?.User?.Id;
                DirectoryUser user = directory.FindUser(userId);
                if (user == null)
                {
                    throw new ServiceException(new Error { Code = "itemNotFound", Message = "No user " + userId + " to call." }, HttpStatusCode.NotFound);
                }

                teamsCall = new TeamsCall(this, call, null, user.Id, modalities, appId, appName);
            }

            lock (sync)
            {
                calls.Add(teamsCall);
                if (calls.Count == 1)
                {
                    followedText = null;
                    followTimer.Change(0, 200);
                }
            }

            return teamsCall;
        }

        internal static void Authorize(HttpRequestMessage request)
        {
            if (!IsAuthorized(request))
            {
                throw new ServiceException(new Error { Code = "InvalidAuthenticationToken", Message = "Access token is empty." }, HttpStatusCode.Unauthorized);
            }
        }

        internal TeamsDirectory Load()
        {
            if (path == null)
            {
                throw new InvalidOperationException("The Teams stand-in needs the appSettings key TeamsStandInDirectory (its directory file).");
            }

            return TeamsDirectory.Parse(File.ReadAllText(path), Path.GetDirectoryName(path));
        }

        internal void Remove(TeamsCall teamsCall)
        {
            lock (sync)
            {
                calls.Remove(teamsCall);
                if (calls.Count == 0)
                {
                    followTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        internal static OnlineMeeting ToOnlineMeeting(TeamsDirectory directory, DirectoryMeeting meeting)
        {
            DirectoryUser organizer = directory.FindUser(meeting.Organizer);
            var organizerIdentity = new Identity { Id = meeting.Organizer, DisplayName = organizer?.DisplayName };
            organizerIdentity.AdditionalData["tenantId"] = meeting.TenantId;
            return new OnlineMeeting
            {
                Id = meeting.Id,
                Subject = meeting.Subject,
                VideoTeleconferenceId = meeting.VtcId,
                ChatInfo = new ChatInfo { ThreadId = meeting.ThreadId, MessageId = "0" },
                Participants = new MeetingParticipants { Organizer = new MeetingParticipantInfo { Identity = new IdentitySet { User = organizerIdentity } } },
            };
        }

        /// <summary>
        /// Accepts any request whose Authorization header has the Bearer scheme and a non-blank
        /// parameter. Unlike Microsoft Graph, this never validates the token, so its signature,
        /// audience, expiry and scopes have no effect.
        /// </summary>
        private static bool IsAuthorized(HttpRequestMessage request) =>
            string.Equals(request.Headers.Authorization?.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(request.Headers.Authorization.Parameter);

        private void Follow()
        {
            TeamsCall[] running;
            TeamsDirectory directory;
            int version;
            lock (sync)
            {
                string text;
                try
                {
                    text = File.ReadAllText(path);
                    if (text == followedText)
                    {
                        return;
                    }

                    directory = TeamsDirectory.Parse(text, Path.GetDirectoryName(path));
                }
                catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException)
                {
                    // The file is being written: read it again on the next tick.
                    return;
                }

                followedText = text;
                version = ++followedVersion;
                running = calls.ToArray();
            }

            foreach (TeamsCall teamsCall in running)
            {
                teamsCall.Follow(directory, version);
            }
        }

        private static string ParseQuery(string query, string name) =>
            query.TrimStart('?').Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => Uri.UnescapeDataString(pair[0]) == name)
                .Select(pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1].Replace('+', ' ') : string.Empty))
                .FirstOrDefault();

        private static HttpResponseMessage JsonResponse(object value) =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(new Serializer().SerializeObject(value), Encoding.UTF8, "application/json") };

        private static HttpResponseMessage ErrorResponse(HttpStatusCode status, string code, string message) =>
            new HttpResponseMessage(status)
            {
                Content = new StringContent(new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString(), Encoding.UTF8, "application/json"),
            };
    }
}

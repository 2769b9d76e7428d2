using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Graph.Communications.Client.Authentication;
using Newtonsoft.Json.Linq;
using Quabelix.Logging;
using Quabelix.TeamsSDK;
using Quabelix.TeamsSDK.Graph;
using Quabelix.TeamsSDK.Graph.Call;
using Quabelix.Util;
using Xunit;
using static Quabelix.TeamsSDK.Graph.Call.Resources.ParticipantExtensions;
using Participant = Quabelix.TeamsSDK.Graph.Call.Resources.Participant;

namespace Quabelix.Tests
{
    /// <summary>
    /// The Teams side of 033 (Graph client, call client, authentication) against the Teams stand-in,
    /// with sign-in through the sign-in stand-in.
    /// </summary>
    [Collection(StandIns.TeamsCollection)]
    public class TeamsTests
    {
        private const string Tenant = "tenant-1";
        private static readonly Uri ServiceUrl = new Uri("https://127.0.0.1/v1.0/");
        private static readonly Guid AppId = Guid.NewGuid();

        /// <summary>
        /// Built once per run, on first use: the bot provider signs outbound Graph requests, the
        /// platform provider signs notifications, and the call client is created with the bot
        /// provider.
        /// </summary>
        private static readonly Lazy<(IRequestAuthenticationProvider Bot, IRequestAuthenticationProvider Platform, IInternalGraphCallClient CallClient)> Setup =
            new Lazy<(IRequestAuthenticationProvider, IRequestAuthenticationProvider, IInternalGraphCallClient)>(() =>
            {
                StandIns.Start();
                var authenticationProviderFactory = new DefaultAuthenticationProviderFactory(NullLoggerFactory.Instance);
                IRequestAuthenticationProvider bot = authenticationProviderFactory.Create(new AppAuthenticationConfig(AppId, SecureStringUtil.DangerousSecureStringFromString("bot-secret"), "https://graph.microsoft.com"));

                // The calling platform signs its notifications with tokens for the bot's app id.
                IRequestAuthenticationProvider platform = authenticationProviderFactory.Create(new AppAuthenticationConfig(Guid.NewGuid(), SecureStringUtil.DangerousSecureStringFromString("platform-secret"), AppId.ToString()));
                // The notification URL given here is the one
                // NotificationIsAcceptedOnlyWithTokenSignedBySignIn posts to.
                IInternalGraphCallClient callClient = new DefaultGraphCallClientFactory(NullLoggerFactory.Instance)
                    .Create(new GraphCallClientConfig(AppId, "Gateway", new Uri("https://127.0.0.1/api/calling"), ServiceUrl), bot);
                return (bot, platform, callClient);
            });

        /// <summary>
        /// A new client on every access, all of them sharing Setup's bot provider.
        /// </summary>
        private static IGraphClient GraphClient => new DefaultGraphClientFactory().Create(ServiceUrl, Setup.Value.Bot);

        [Fact]
        public async Task JoiningMeetingByVtcIdEstablishesCallWithItsRoster()
        {
            // Meeting m-1 has a user participant and a guest, so the roster shows both identity
            // kinds.
            CallWatcher watcher = await JoinAsync("1001");

            Assert.Equal("state Established", watcher.Next());
            Assert.Equal("added self Room 1", watcher.Next());
            // Participants arrive in directory order after self: p-ada is shown by its user id,
            // while p-guest has no user and is shown by its participant id.
            Assert.Equal("added Ada Lovelace user:u-ada", watcher.Next());
            Assert.Equal("added Visitor guest:p-guest", watcher.Next());

            await watcher.Delete(watcher.Call);
        }

        [Fact]
        public async Task ParticipantAddedToDirectoryFileJoinsRunningCall()
        {
            CallWatcher watcher = await JoinAsync("1002");
            Assert.Equal("state Established", watcher.Next());
            Assert.Equal("added self Room 1", watcher.Next());
            Assert.Equal("added Ada Lovelace user:u-ada", watcher.Next());

            // The clone keeps StandIns.TeamsDirectory unchanged; meetings[1] is m-2, the meeting
            // joined above with vtcId 1002.
            JObject changed = (JObject)StandIns.TeamsDirectory.DeepClone();
            ((JArray)changed["meetings"][1]["participants"]).Add(JObject.Parse("{ id: 'p-alan', user: 'u-alan' }"));
            try
            {
                StandIns.WriteTeamsDirectory(changed);
                Assert.Equal("added Alan Turing user:u-alan", watcher.Next());
            }
            finally
            {
                // Restoring in finally leaves the baseline file for later tests even when the
                // assertion fails; the restore also drops Alan, which produces the removal checked
                // next.
                StandIns.WriteTeamsDirectory(StandIns.TeamsDirectory);
            }

            Assert.Equal("removed Alan Turing user:u-alan", watcher.Next());
            await watcher.Delete(watcher.Call);
        }

        [Fact]
        public async Task DeletingCallTerminatesAndRemovesIt()
        {
            CallWatcher watcher = await JoinAsync("1003");
            Assert.Equal("state Established", watcher.Next());

            await watcher.Delete(watcher.Call);

            // Roster "added" events may still be queued ahead of the terminated state, so they are
            // skipped until the first other event.
            string next;
            do
            {
                next = watcher.Next();
            }
            while (next.StartsWith("added", StringComparison.Ordinal));

            Assert.Equal("state Terminated", next);
            var error = await Assert.ThrowsAsync<ServiceException>(() => watcher.Call.KeepAliveAsync());
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        }

        [Theory]
        [InlineData("signed", HttpStatusCode.Accepted)]
        [InlineData("signature removed", HttpStatusCode.Unauthorized)]
        [InlineData("none", HttpStatusCode.Unauthorized)]
        [InlineData("malformed", HttpStatusCode.Unauthorized)]
        public async Task NotificationIsAcceptedOnlyWithTokenSignedBySignIn(string token, HttpStatusCode expected)
        {
            // An empty value array keeps the body valid, so only the Authorization header decides
            // the status.
            var notification = new HttpRequestMessage(HttpMethod.Post, "https://127.0.0.1/api/calling") { Content = new StringContent("{\"value\":[]}") };
            if (token == "malformed")
            {
                notification.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "malformed");
            }
            else if (token != "none")
            {
                // The platform provider requests tokens for the bot's app id, so the "signed" case
                // carries a token the call client accepts.
                await Setup.Value.Platform.AuthenticateOutboundRequestAsync(notification, Tenant);
            }

            if (token == "signature removed")
            {
                string jwt = notification.Headers.Authorization.Parameter;
                // Cuts the token after its last dot, for example "h.p.s" becomes "h.p.", which
                // keeps header and payload but drops the signature.
                notification.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt.Substring(0, jwt.LastIndexOf('.') + 1));
            }

            HttpResponseMessage response = await Setup.Value.CallClient.ProcessNotificationAsync(notification);

            Assert.Equal(expected, response.StatusCode);
        }

        [Fact]
        public async Task OnlineMeetingLookupForUnknownVtcIdIsNull()
        {
            // Repeated lookups share one HTTP provider.
            var httpProviderFactory = new CountingHttpProviderFactory();
            var graphClient = new GraphClient(ServiceUrl, Setup.Value.Bot, new GraphServiceClientFactory(httpProviderFactory));
            // The directory holds only vtcIds 1001 to 1003, so 4711 and 4712 find no meeting.
            Assert.Null(await graphClient.GetOnlineMeetingAsync(Guid.NewGuid(), Tenant, "4711"));
            Assert.Null(await graphClient.GetOnlineMeetingAsync(Guid.NewGuid(), Tenant, "4712"));
            // A count of 1 after two lookups shows the client reuses one HTTP provider rather than
            // creating one per request.
            Assert.Equal(1, httpProviderFactory.Created);
        }

        /// <summary>
        /// The vtcId must exist in the directory, because the meeting's ChatInfo and organizer are
        /// read without a null check.
        /// </summary>
        private static async Task<CallWatcher> JoinAsync(string vtcId)
        {
            OnlineMeeting meeting = await GraphClient.GetOnlineMeetingAsync(Guid.NewGuid(), Tenant, vtcId);
            var watcher = new CallWatcher();
            await Setup.Value.CallClient.JoinMeetingAsync(
                watcher,
                null,
                Guid.NewGuid(),
                Tenant,
                meeting.ChatInfo,
                new OrganizerMeetingInfo { Organizer = meeting.Participants.Organizer.Identity },
                true,
                new Identity { Id = Guid.NewGuid().ToString(), DisplayName = "Room 1" });
            return watcher;
        }

        private sealed class CountingHttpProviderFactory : IHttpProviderFactory
        {
            public int Created { get; private set; }

            public IHttpProvider CreateHttpProvider()
            {
                // Counts each creation so a test can tell how many providers a client made.
                Created++;
                return new HttpProvider();
            }
        }

        /// <summary>A call handler as the gateway's: it notes the call's state changes and roster.</summary>
        private sealed class CallWatcher : IGraphCallHandler
        {
            /// <summary>
            /// A thread-safe queue, because handler callbacks add events on other threads while the
            /// test thread blocks in Next.
            /// </summary>
            private readonly BlockingCollection<string> events = new BlockingCollection<string>();

            public ICall Call { get; private set; }

            /// <summary>
            /// Stored from CallAccepted, so it stays null until the call client accepts the call.
            /// </summary>
            public Func<ICall, Task> Delete { get; private set; }

            public string Next() => events.TryTake(out string next, TimeSpan.FromSeconds(10)) ? next : "nothing within 10 s";

            /// <summary>
            /// The subscriptions are made here, so only state and roster changes after acceptance
            /// are recorded.
            /// </summary>
            void IGraphCallHandler.CallAccepted(ICall call, Func<ICall, Task> deleteCallAsync)
            {
                Call = call;
                Delete = deleteCallAsync;
                // Produces strings such as "state Established" and "state Terminated".
                call.OnUpdated += (sender, e) => events.Add("state " + e.NewResource.State);
                call.Participants.OnUpdated += (sender, e) =>
                {
                    foreach (IParticipant participant in e.AddedResources)
                    {
                        events.Add("added " + Describe(participant));
                    }

                    foreach (IParticipant participant in e.RemovedResources)
                    {
                        events.Add("removed " + Describe(participant));
                    }
                };
            }

            /// <summary>
            /// A rejected join queues "rejected", so a test expecting "state Established" fails on
            /// it at once instead of waiting for the timeout.
            /// </summary>
            void IGraphCallHandler.CallRejected() => events.Add("rejected");

            private string Describe(IParticipant participant)
            {
                Participant converted = Participant.FromMicrosoftGraphParticipant(participant.Resource);
                // The joining participant is recognised by the call's own participant id; every
                // other participant is shown as display name and primary identity id, for example
                // "Ada Lovelace user:u-ada".
                return participant.Resource.Id == Call.Resource.MyParticipantId
                    ? "self " + converted.DisplayName
                    : converted.DisplayName + " " + converted.GetPrimaryIdentityId();
            }
        }
    }
}

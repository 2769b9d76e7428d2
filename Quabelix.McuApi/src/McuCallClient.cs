/*
 * Drives one call through the MCU REST API, using an HTTP client from a factory and addressing
 * requests under a conference URI and a per-call URI built in the constructor. Accept trades local
 * media for a token and starts a loop that renews it at half its lifetime, and each request sends
 * whatever token is current at the time. Accept and the Send methods are queued on the reactor and
 * do nothing once isDying is set. Three shutdown paths each set isDying and then complete
 * disconnectCompletedTcs: DisconnectAsync (stop the refresh loop, disconnect, release the token),
 * RejectAsync (release only), and a failed request (stop the refresh loop, raise Disconnected).
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Quabelix.Logging;
using Quabelix.McuApi.Protocol;
using Quabelix.Threading.Tasks;
using Quabelix.Util;

namespace Quabelix.McuApi
{
    public class McuCallClient : ThreadSafeDisposable, IMcuCallClient
    {
        private readonly IMcuCallHttpClientFactory httpClientFactory;
        private readonly IMcuCallHttpClient httpClient;
        /// <summary>
        /// Task.Delay when built through the public constructor; used only for the waits between
        /// token refreshes.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> taskDelayDelegate;
        private readonly IMiniReactor reactor;

        private readonly Uri conferenceRestResourceUri;
        private readonly Uri callRestResourceUri;
        private readonly string callId;
        /// <summary>
        /// Cancelled by DisconnectAsync or by the failed-request path to end the refresh loop;
        /// disposed in Dispose.
        /// </summary>
        private readonly CancellationTokenSource refreshTokenCancellationSource;

        /// <summary>
        /// Null until a token request succeeds in Accept; RejectAsync asserts it is still null.
        /// </summary>
        private Task refreshTokenTask;
        /// <summary>
        /// Starts as the constructor's token and is replaced by each successful request or refresh.
        /// It becomes null after a failed request or refresh and after release, and
        /// SendApiRequestAsync reads it at the moment each request is sent.
        /// </summary>
        private string token;
        /// <summary>
        /// Set once by TrySetDying and never cleared.
        /// </summary>
        private bool isDying;

        private ILogger Logger { get; } = NullLogger.Instance;

        /// <summary>
        /// Completed only by the shutdown path that won TrySetDying, which keeps it to one
        /// SetResult, since a second would throw. A later DisconnectAsync waits on it instead of
        /// sending requests again.
        /// </summary>
        private readonly TaskCompletionSource<object> disconnectCompletedTcs = new TaskCompletionSource<object>();

        /// <summary>
        /// Uses Task.Delay for the refresh waits; the internal constructor lets the caller supply
        /// the delay.
        /// </summary>
        public McuCallClient(
            string nodeAddress,
            string callId,
            string conf,
            string token,
            HttpMessageHandler messageHandler,
            IMiniReactor reactor,
            IMcuCallHttpClientFactory httpClientFactory,
            ILogger logger) : this(
            nodeAddress,
            callId,
            conf,
            token,
            messageHandler,
            Task.Delay,
            reactor,
            httpClientFactory,
            logger)
        {
        }

        internal McuCallClient(
            string nodeAddress,
            string callId,
            string conf,
            string token,
            HttpMessageHandler messageHandler,
            Func<TimeSpan, CancellationToken, Task> taskDelayDelegate,
            IMiniReactor reactor,
            IMcuCallHttpClientFactory httpClientFactory,
            ILogger logger)
        {
            this.callId = callId;
            this.token = token;
            this.taskDelayDelegate = taskDelayDelegate;
            this.reactor = reactor;
            this.httpClientFactory = httpClientFactory;
            Logger = logger;

            conferenceRestResourceUri =
                new Uri(FormattableString.Invariant($"https://{nodeAddress}/api/client/v2/conferences/{conf}/"));
            callRestResourceUri =
                new Uri(conferenceRestResourceUri,
                    FormattableString.Invariant($"participants/{callId}/calls/{callId}/"));

            httpClient = httpClientFactory.Create(messageHandler);
            refreshTokenCancellationSource = new CancellationTokenSource();
        }

        public event EventHandler<RosterUpdatedEventArgs> RosterUpdated;
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// On failure the token request has already set isDying through OnSendApiRequestFailed, so
        /// only the token is cleared here.
        /// </summary>
        public void Accept(MediaData localMedia) =>
            reactor.Run(async () =>
            {
                if (isDying)
                {
                    return;
                }

                var (success, result) = await SendRequestTokenRequestAsync(localMedia)
                    .ConfigureAwait(false);

                if (success)
                {
                    token = result.Token;
                    // Expires is taken as seconds by the loop. The task is started, not awaited,
                    // and kept so the shutdown paths can wait for the loop to end.
                    refreshTokenTask = RefreshTokenAsync(result.Expires, refreshTokenCancellationSource.Token);
                }
                else
                {
                    token = null;
                }
            });

        public void SendRosterUpdate(RosterUpdate rosterUpdate) =>
            reactor.Run(async () =>
            {
                if (isDying)
                {
                    return;
                }

                var (success, result) = await SendRosterUpdateRequestAsync(rosterUpdate).ConfigureAwait(false);
                if (success)
                {
                    RosterUpdated?.Invoke(this, new RosterUpdatedEventArgs(
                        result.ToImmutableDictionary(x => x.Id, x => x.Tag)));
                }
            });

        public void SendRecordingStateUpdate(bool isRecorded) =>
            reactor.Run(() =>
            {
                // isDying is checked when the queued work runs, not when the method is called.
                return isDying
                    ? Task.CompletedTask
                    : SendRecordingStateUpdateAsync(isRecorded);
            });

        public void SendLobbyStateUpdate(bool isInLobby) =>
            reactor.Run(() =>
            {
                return isDying
                    ? Task.CompletedTask
                    : SendLobbyStateUpdateAsync(isInLobby);
            });

        public void SendTranscriptionStateUpdate(bool isTranscribing) =>
            reactor.Run(() =>
            {
                return isDying
                    ? Task.CompletedTask
                    : SendTranscriptionStateUpdateAsync(isTranscribing);
            });

        /// <summary>
        /// Sends disconnect request to MCU. May only be called by client, if MCU has sent call_disconnected DisconnectAsync
        /// shall not be called
        /// </summary>
        public async Task DisconnectAsync()
        {
            // The ordering between the two actions must be preserved
            var isAlreadyDisconnecting = await reactor.RunAndAwaitAsync(() =>
            {
                // Only the first shutdown path gets past this; a later call, or one after a reject
                // or a failed request, waits on disconnectCompletedTcs.
                if (!TrySetDying())
                {
                    return true;
                }

                // Cancelling wakes the refresh loop's delay, which throws and ends the loop.
                refreshTokenCancellationSource.Cancel();
                return false;
            }).ConfigureAwait(false);

            if (isAlreadyDisconnecting)
            {
                await disconnectCompletedTcs.Task.ConfigureAwait(false);
                return;
            }

            // The loop must end before the token is released so no refresh is in flight at
            // release; an iteration already queued finds isDying set and returns false.
            await refreshTokenTask.ConfigureAwait(false);
            await reactor.RunAndAwaitAsync(async () =>
            {
                // Disconnect is sent while token still holds the live value; the release that
                // follows clears it.
                await DisconnectRequestAsync().ConfigureAwait(false);
                await SendReleaseTokenRequestAsync().ConfigureAwait(false);
                // Set only after both requests have returned, so other DisconnectAsync callers
                // resume after the token is released.
                disconnectCompletedTcs.SetResult(null);
            }).ConfigureAwait(false);
        }

        public Task RejectAsync() =>
            reactor.RunAndAwaitAsync(async () =>
            {
                if (!TrySetDying())
                {
                    return;
                }

                // Releases the token without a disconnect request, then unblocks any waiting
                // DisconnectAsync.
                Debug.Assert(refreshTokenTask == null, "RejectAsync was called after Accept. DisconnectAsync must be used");
                await SendReleaseTokenRequestAsync().ConfigureAwait(false);
                disconnectCompletedTcs.SetResult(null);
            });

        protected override void Dispose(bool disposing)
        {
            Logger.Debug().Message("Dispose was called").Add("Disposing", disposing).Add("CallId", callId).Write();

            // The HTTP client is returned and the cancellation source disposed only when disposing
            // is true; the log line is written either way.
            if (disposing)
            {
                httpClientFactory.Release(httpClient);
                refreshTokenCancellationSource.Dispose();
            }
        }

        /// <summary>
        /// A plain read-then-write, unlike McuCall's Interlocked flags; every call site shown sits
        /// inside work passed to the reactor.
        /// </summary>
        private bool TrySetDying()
        {
            if (isDying)
            {
                return false;
            }

            isDying = true;
            return true;
        }

        /// <summary>
        /// Exits on cancellation (caught below), on a failed refresh, or when the queued step finds
        /// isDying set.
        /// </summary>
        private async Task RefreshTokenAsync(int tokenExpires, CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Dividing by 2d keeps fractions: an expiry of 45 gives a 22.5 s wait, not 22.
                    await taskDelayDelegate(TimeSpan.FromSeconds(tokenExpires / 2d), cancellationToken)
                        .ConfigureAwait(false);

                    // Lock on TaskScheduler such that we do not start a refresh after we have sent the release token
                    var tokenRefreshSucceeded = await reactor.RunAndAwaitAsync(async () =>
                    {
                        // Checked inside reactor work so no refresh starts once a shutdown path
                        // has set isDying.
                        if (isDying)
                        {
                            return false;
                        }

                        var (success, result) = await SendRefreshTokenRequestAsync().ConfigureAwait(false);
                        if (success)
                        {
                            // The next wait uses the new lifetime, e.g. a renewed Expires of 60
                            // leads to a 30 s delay.
                            tokenExpires = result.Expires;
                            token = result.Token;
                        }
                        else
                        {
                            token = null;
                        }

                        return success; // will break the loop if we fail to refresh the token
                    }).ConfigureAwait(false);

                    if (!tokenRefreshSucceeded)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This is expected when cancellation has been requested by DisconnectAsync
            }
        }

        private async Task<(bool Success, RequestTokenResult Result)> SendRequestTokenRequestAsync(
            MediaData localMedia)
        {
            // The request carries the local media, and a failure starts the failed-request
            // shutdown.
            var requestTokenUri = new Uri(conferenceRestResourceUri, "request_token");
            var requestTokenRequest = new RequestTokenRequest(localMedia);
            var (success, rawResponse, result) =
                await SendApiRequestAsync<RequestTokenResult>(requestTokenUri, requestTokenRequest)
                    .ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Token request failed").Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return (false, null);
            }

            Logger.Debug().Message("Token refreshed").Add("Expires", result.Expires).Add("CallId", callId).Write();
            return (true, result);
        }

        private async Task<(bool Success, RefreshTokenResult Result)> SendRefreshTokenRequestAsync()
        {
            // Sent with no body; on failure the shutdown starts from inside the loop's own reactor
            // step.
            var refreshTokenUri = new Uri(conferenceRestResourceUri, "refresh_token");
            var (success, rawResponse, result) =
                await SendApiRequestAsync<RefreshTokenResult>(refreshTokenUri).ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Token refresh failed").Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return (false, null);
            }

            Logger.Debug().Message("Token refreshed").Add("Expires", result.Expires).Add("CallId", callId).Write();
            return (true, result);
        }

        private async Task<(bool Success, List<RosterParticipantTagMapping> Result)> SendRosterUpdateRequestAsync(
            RosterUpdate rosterUpdate)
        {
            var rosterUri = new Uri(callRestResourceUri, "roster");
            var rosterUpdateRequest = new RosterUpdateRequest(rosterUpdate);
            var (success, rawResponse, result) =
                await SendApiRequestAsync<List<RosterParticipantTagMapping>>(rosterUri, rosterUpdateRequest)
                    .ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Roster update failed").Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return (false, null);
            }

            Logger.Debug().Message("Roster updated").Add("RawResponse", rawResponse).Add("CallId", callId).Write();
            return (true, result);
        }

        /// <summary>
        /// The outcome is only logged; a failure does not start the failed-request path, and the
        /// token is cleared either way.
        /// </summary>
        private async Task SendReleaseTokenRequestAsync()
        {
            var releaseTokenUri = new Uri(conferenceRestResourceUri, "release_token");
            var (success, rawResponse, _) =
                await SendApiRequestAsync<bool>(releaseTokenUri).ConfigureAwait(false);

            Logger.Debug().Message("Token released")
                .Add("Success", success).Add("RawResponse", rawResponse)
                .Add("CallId", callId).Write();
            token = null;
        }

        /// <summary>
        /// The outcome is only logged, so shutdown continues even if the MCU rejects the request.
        /// </summary>
        private async Task DisconnectRequestAsync()
        {
            var disconnectUri = new Uri(callRestResourceUri, "disconnect");
            var (success, rawResponse, _) =
                await SendApiRequestAsync<object>(disconnectUri).ConfigureAwait(false);

            Logger.Debug().Message("Disconnected")
                .Add("Success", success).Add("RawResponse", rawResponse)
                .Add("CallId", callId).Write();
        }

        /// <summary>
        /// Recording, lobby and transcription updates follow one pattern: a failure is logged and
        /// starts the failed-request shutdown, and success is only logged.
        /// </summary>
        private async Task SendRecordingStateUpdateAsync(bool isRecorded)
        {
            var recordingUri = new Uri(callRestResourceUri, "recording");
            var request = new RecordingStateUpdateRequest(isRecorded);
            var (success, rawResponse, _) =
                await SendApiRequestAsync<object>(recordingUri, request).ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Recording state change failed")
                    .Add("IsRecorded", isRecorded).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return;
            }

            Logger.Debug().Message("Recording state changed")
                .Add("isRecorded", isRecorded).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
        }

        private async Task SendLobbyStateUpdateAsync(bool isInLobby)
        {
            var recordingUri = new Uri(callRestResourceUri, "lobby");
            var request = new LobbyStateUpdateRequest(isInLobby);
            var (success, rawResponse, _) =
                await SendApiRequestAsync<object>(recordingUri, request).ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Lobby state change failed")
                    .Add("IsInLobby", isInLobby).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return;
            }

            Logger.Debug().Message("Lobby state changed")
                .Add("IsInLobby", isInLobby).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
        }

        private async Task SendTranscriptionStateUpdateAsync(bool isTranscribing)
        {
            var transcriptionUri = new Uri(callRestResourceUri, "transcription");
            var request = new TranscriptionStateUpdateRequest(isTranscribing);
            var (success, rawResponse, _) =
                await SendApiRequestAsync<object>(transcriptionUri, request).ConfigureAwait(false);

            if (!success)
            {
                Logger.Warn().Message("Transcription state change failed")
                    .Add("IsTranscribing", isTranscribing).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
                OnSendApiRequestFailed();
                return;
            }

            Logger.Debug().Message("Transcription state changed")
                .Add("IsTranscribing", isTranscribing).Add("RawResponse", rawResponse).Add("CallId", callId).Write();
        }

        /// <summary>
        /// Returns (success, raw response, typed result) and sends token as it stands when the
        /// request starts.
        /// </summary>
        private Task<(bool, string, TResult)> SendApiRequestAsync<TResult>(
            Uri resourceUri, object request = null, CancellationToken cancellationToken = default) =>
            httpClient.SendApiRequestAsync<TResult>(resourceUri, token, request, cancellationToken);

        // Any action that handles internal errors should call this function to ensure disconnected event is sent by
        // McuCall
        private void OnSendApiRequestFailed()
        {
            // Only the first failure, and only if no other shutdown path ran, starts this; later
            // failures only log.
            if (TrySetDying())
            {
                reactor.HandleTaskContinuation(RequestFailedDisconnectLogicAsync());
            }
        }

        /// <summary>
        /// With no refresh loop yet, as after a failed token request in Accept, this goes straight
        /// to raising the event.
        /// </summary>
        private async Task RequestFailedDisconnectLogicAsync()
        {
            if (refreshTokenTask != null)
            {
                // The loop is stopped and awaited first so no refresh runs after Disconnected is
                // raised.
                refreshTokenCancellationSource.Cancel();
                await refreshTokenTask.ConfigureAwait(false);
            }

            // The final step is queued back on the reactor rather than run inline after the await.
            reactor.Run(RequestFailedDisconnectedActionAsync);
        }

        private void RequestFailedDisconnectedActionAsync()
        {
            // McuCall handles this by shutting down and releasing this client; completing the
            // source then unblocks any waiting DisconnectAsync.
            Disconnected?.Invoke(this, EventArgs.Empty);
            disconnectCompletedTcs.SetResult(null);
        }
    }
}

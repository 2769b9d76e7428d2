using Newtonsoft.Json;

using Quabelix.Gateway.Signalling.Mcu.Protocol;
using Quabelix.Logging;
using Quabelix.Util;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.Mcu
{
	/// <summary>
	/// Per-call client; every request runs on the reactor queue, so the call token is only read and
	/// written from that queue.
	/// </summary>
	public class ApiCallClient : ThreadSafeDisposable, IApiCallClient
	{
		private readonly IApiCallHttpClientFactory httpClientFactory;
		private readonly IApiCallHttpClient httpClient;
		private readonly Func<TimeSpan, CancellationToken, Task> taskDelayDelegate;
		private readonly IMiniReactor reactor;

		private readonly string callId;

		private readonly Uri conferenceRestResourceUri;
		private readonly Uri callRestResourceUri;

		private readonly CancellationTokenSource refreshTokenCancellationSource;

		private ILogger Logger { get; } = NullLogger.Instance;

		private Task refreshTokenTask;
		private string token;

		/// <summary>
		/// Set once by TrySetDying; whichever path wins (disconnect, reject or failed request) owns
		/// the teardown, and queued actions that run later return early.
		/// </summary>
		private int dying;
		private bool IsDying => Volatile.Read(ref dying) != 0;

		/// <summary>
		/// Guards Shutdown so Dispose after an orderly teardown does not release the reactor and
		/// HTTP client again.
		/// </summary>
		private int shutdown;
		private bool IsShutdown => Volatile.Read(ref shutdown) != 0;

		public ApiCallClient(
			string nodeAddress,
			string callId,
			string conf,
			string token,
			HttpMessageHandler messageHandler,
			IMiniReactor reactor,
			IApiCallHttpClientFactory httpClientFactory,
			ILogger logger)
			: this(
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

		internal ApiCallClient(
			string nodeAddress,
			string callId,
			string conf,
			string token,
			HttpMessageHandler messageHandler,
			Func<TimeSpan, CancellationToken, Task> taskDelayDelegate,
			IMiniReactor reactor,
			IApiCallHttpClientFactory httpClientFactory,
			ILogger logger)
		{
			this.callId = callId;

			this.token = token;

			this.taskDelayDelegate = taskDelayDelegate;

			this.reactor = reactor;

			Logger = logger;

			this.httpClientFactory = httpClientFactory;

			// The trailing slashes matter: relative Uri resolution replaces the last segment of a
			// base that lacks one, so "request_token" would drop the conference id.
			conferenceRestResourceUri = new Uri("https://" + nodeAddress + "/api/client/v2/conferences/" + conf + "/");

			Uri participantRestResourceUri = new Uri(conferenceRestResourceUri, "participants/" + callId + "/");
			callRestResourceUri = new Uri(participantRestResourceUri, "calls/" + callId + "/");

			this.httpClient = this.httpClientFactory.Create(messageHandler);

			refreshTokenCancellationSource = new CancellationTokenSource();
		}

		public event EventHandler<RosterUpdatedEventArgs> RosterUpdated;

		public event EventHandler<EventArgs> Disconnected;

		public void Accept(MediaData localMedia)
		{
			reactor.SerializeAction(async () =>
				{
					if (IsDying)
					{
						// We're called from gateway thread, while this code is executed on reactor thread.
						// Call could be dispose or rejected before this call is actually executed.
						return;
					}

					var (success, result) = await SendRequestTokenRequestAsync(localMedia).ConfigureAwait(false);

					if (success)
					{
						token = result.Token;
						// Refresh starts only after a successful token request; DisconnectAsync
						// and OnSendApiRequestFailed await this task, so it stays null until
						// Accept succeeds.
						refreshTokenTask = RefreshTokenAsync(result.Expires, refreshTokenCancellationSource.Token);
					}
					else
					{
						// A null token makes later requests throw in the HTTP client instead of
						// posting without a token.
						token = null;
					}
				});
		}

		public void SendRosterUpdate(RosterUpdate rosterUpdate)
		{
			reactor.SerializeAction(async () =>
			{
				if (IsDying)
				{
					// We're called from gateway thread, while this code is executed on reactor thread.
					// Call could be dispose or rejected before this call is actually executed.
					return;
				}

				var (success, result) = await SendRosterUpdateRequestAsync(rosterUpdate).ConfigureAwait(false);

				if (success)
				{
					RosterUpdated?.Invoke(this, new RosterUpdatedEventArgs(result.ToImmutableDictionary(x => x.Id, x => x.Tag)));
				}
			});
		}

		public void SendRecordingStateUpdate(bool isRecorded)
		{
			reactor.SerializeAction(() =>
			{
				if (IsDying)
				{
					// We're called from gateway thread, while this code is executed on reactor thread.
					// Call could be dispose or rejected before this call is actually executed.
					return Task.CompletedTask;
				}

				return SendRecordingStateUpdateAsync(isRecorded);
			});
		}

		public async Task DisconnectAsync()
		{
			// The sticky flag marks this as the action that claims dying; true means another path
			// already owns teardown and nothing more is sent.
			bool is_dead = await reactor.SerializeActionAsync(() =>
			{
				if (!TrySetDying())
				{
					// Already dead
					return Task.FromResult(true);
				}

				refreshTokenCancellationSource.Cancel();
				return Task.FromResult(false);
			}, sticky: true).ConfigureAwait(false);

			if (!is_dead)
			{
				// Waits for the refresh loop to leave, so no refresh request runs during or after
				// the release.
				await refreshTokenTask.ConfigureAwait(false);

				await reactor.SerializeActionAsync(async () =>
				{
					// Disconnect goes first while the token is still valid; releasing the token
					// clears it, and any later request would throw.
					await DisconnectRequestAsync().ConfigureAwait(false);
					await SendReleaseTokenRequestAsync().ConfigureAwait(false);
					// Shutdown stops the reactor with wait, so it must be the last step of the
					// last queued action.
					Shutdown();
				}).ConfigureAwait(false);
			}
		}

		public Task RejectAsync()
		{
			return reactor.SerializeActionAsync(async () =>
			{
				if (!TrySetDying())
				{
					return;
				}

				// Reject is only for calls that were never accepted; after Accept the refresh loop
				// would be left running.
				Debug.Assert(refreshTokenTask == null, "RejectAsync was called after Accept. DisconnectAsync must be used");

				await SendReleaseTokenRequestAsync().ConfigureAwait(false);
				Shutdown();
			});
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!IsShutdown)
				{
					Shutdown();
				}
			}
		}

		private bool TrySetDying()
		{
			return Interlocked.CompareExchange(ref dying, 1, 0) == 0;
		}


		private bool TrySetShutdown()
		{
			return Interlocked.CompareExchange(ref shutdown, 1, 0) == 0;
		}

		private async Task RefreshTokenAsync(int tokenExpires, CancellationToken cancellationToken)
		{
			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					// Refreshes at half the lifetime, e.g. 120 s expiry gives a 60 s wait, leaving
					// the other half as margin for the request.
					await taskDelayDelegate.Invoke(TimeSpan.FromSeconds(tokenExpires / 2.0), cancellationToken).ConfigureAwait(false);

					bool success = await reactor.SerializeActionAsync(async () =>
					{
						// Cancellation can race with the delay finishing; this check stops a
						// refresh once teardown has begun.
						if (IsDying)
						{
							// We're called from gateway thread, while this code is executed on reactor thread.
							// Call could be dispose or rejected before this call is actually executed.
							return false;
						}

						var (refreshed, result) = await SendRefreshTokenRequestAsync().ConfigureAwait(false);

						if (refreshed)
						{
							// The next wait uses the lifetime from the latest response, not the
							// original one.
							tokenExpires = result.Expires;
							token = result.Token;
						}
						else
						{
							token = null;
						}

						return refreshed;

					}, sticky: false).ConfigureAwait(false);

					// A failed refresh has already started failure teardown through
					// OnSendApiRequestFailed, so the loop ends here.
					if (!success)
					{
						break;
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Return silently
			}
		}

		private async Task<(bool, RequestTokenResult)> SendRequestTokenRequestAsync(MediaData localMedia)
		{
			var requestTokenUri = new Uri(conferenceRestResourceUri, "request_token");
			var requestTokenRequest = new RequestTokenRequest(localMedia);

			var (success, rawResponse, result) = await SendApiRequestAsync<RequestTokenResult>(requestTokenUri, requestTokenRequest)
				.ConfigureAwait(false);

			if (!success)
			{
				Logger
					.Warn()
					.Message("Token request failed")
					.Add("RawResponse", rawResponse)
					.Add("CallId", callId)
					.Write();

				OnSendApiRequestFailed();

				return (false, default);
			}

			Logger
				.Debug()
				.Message("Token refreshed")
				.Add("Expires", result.Expires)
				.Add("CallId", callId)
				.Write();

			return (true, result);
		}

		private async Task<(bool, RefreshTokenResult)> SendRefreshTokenRequestAsync()
		{
			var refreshTokenUri = new Uri(conferenceRestResourceUri, "refresh_token");

			var (success, rawResponse, result) = await SendApiRequestAsync<RefreshTokenResult>(refreshTokenUri)
				.ConfigureAwait(false);

			if (!success)
			{
				Logger
					.Warn()
					.Message("Token refresh failed")
					.Add("RawResponse", rawResponse)
					.Add("CallId", callId)
					.Write();

				OnSendApiRequestFailed();

				return (false, default);
			}

			Logger
				.Debug()
				.Message("Token refreshed")
				.Add("Expires", result.Expires)
				.Add("CallId", callId)
				.Write();

			return (true, result);
		}

		private async Task<(bool, List<RosterParticipantTagMapping>)> SendRosterUpdateRequestAsync(RosterUpdate rosterUpdate)
		{
			var rosterUri = new Uri(callRestResourceUri, "roster");
			var rosterUpdateRequest = new RosterUpdateRequest(rosterUpdate);

			var (success, rawResponse, result) = await SendApiRequestAsync<List<RosterParticipantTagMapping>>(rosterUri, rosterUpdateRequest)
				.ConfigureAwait(false);

			if (!success)
			{
				Logger
					.Warn()
					.Message("Roster update failed")
					.Add("RawResponse", rawResponse)
					.Add("CallId", callId)
					.Write();

				OnSendApiRequestFailed();

				return (false, default);
			}

			Logger
				.Debug()
				.Message("Roster updated")
				.Add("RawResponse", rawResponse)
				.Add("CallId", callId)
				.Write();

			return (true, result);
		}

		private async Task SendReleaseTokenRequestAsync()
		{
			var releaseTokenUri = new Uri(conferenceRestResourceUri, "release_token");

			var (success, rawResponse, _) = await SendApiRequestAsync<bool>(releaseTokenUri)
				.ConfigureAwait(false);

			Logger
				.Debug()
				.Message("Token released")
				.Add("Success", success)
				.Add("RawResponse", rawResponse)
				.Add("CallId", callId)
				.Write();

			token = null;
		}

		private async Task DisconnectRequestAsync()
		{
			var disconnectUri = new Uri(callRestResourceUri, "disconnect");

			var (success, rawResponse, _) = await SendApiRequestAsync<object>(disconnectUri)
				.ConfigureAwait(false);

			Logger
				.Debug()
				.Message("Disconnected")
				.Add("Success", success)
				.Add("RawResponse", rawResponse)
				.Add("CallId", callId)
				.Write();
		}

		private async Task SendRecordingStateUpdateAsync(bool isRecorded)
		{
			var recordingUri = new Uri(callRestResourceUri, "recording");

			var request = new RecordingStateUpdateRequest(isRecorded);

			var (success, rawResponse, _) = await SendApiRequestAsync<object>(recordingUri, request)
				.ConfigureAwait(false);

			if (!success)
			{
				Logger
				.Warn()
				.Message("Recording state change failed")
				.Add("IsRecorded", isRecorded)
				.Add("RawResponse", rawResponse)
				.Add("CallId", callId)
				.Write();

				OnSendApiRequestFailed();

				return;
			}

			Logger
				.Debug()
				.Message("Recording state changed")
				.Add("isRecorded", isRecorded)
				.Add("RawResponse", rawResponse)
				.Add("CallId", callId)
				.Write();
		}

		/// <summary>
		/// Runs inside a queued action; only the first failure tears down and raises Disconnected,
		/// later failures and failures after disconnect or reject do nothing.
		/// </summary>
		private void OnSendApiRequestFailed()
		{
			if (!TrySetDying())
			{
				return;
			}

			async Task WaitAndDisconnectAsync()
			{
				// The refresh loop may be queued behind this action; continuing on it here rather
				// than blocking keeps the queue moving, and the disconnect runs once the loop
				// ends.
				await refreshTokenTask.ConfigureAwait(false);
				reactor.SerializeAction(FailDisconnect);
			}

			void FailDisconnect()
			{
				Shutdown();
				Disconnected?.Invoke(this, EventArgs.Empty);
			}

			if (refreshTokenTask != null)
			{
				refreshTokenCancellationSource.Cancel();

#pragma warning disable CS0618
				reactor.HandleTaskContinuation(WaitAndDisconnectAsync());
#pragma warning restore CS0618
			}
			else
			{
				// With no refresh loop running, teardown can run at once.
				FailDisconnect();
			}
		}

		private void Shutdown()
		{
			if (!TrySetShutdown())
			{
				// Only Dispose checks IsShutdown first; every other path reaches here once because
				// of the dying flag.
				Debug.Assert(false, "Shutdown called twice");
			}

			Logger.Debug("Shutting down");

			reactor.Shutdown(wait: true);

			httpClientFactory.Release(httpClient);

			refreshTokenCancellationSource.Dispose();
		}

		/// <summary>
		///     Call API request http context message sent
		/// </summary>
		private Task<(bool Success, string RawResponse, TResult Result)> SendApiRequestAsync<TResult>(
			Uri resourceUri,
			object request = null,
			CancellationToken cancellationToken = default)
		{
			return httpClient.SendApiRequestAsync<TResult>(resourceUri, token, request, cancellationToken);
		}
	}
}

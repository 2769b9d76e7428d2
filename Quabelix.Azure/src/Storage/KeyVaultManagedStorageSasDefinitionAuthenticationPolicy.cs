/*
 * Authorises Blob service requests with a SAS token that a Key Vault managed storage SAS
 * definition issues: the token is the value of the definition's secret. It is read once, kept
 * until five minutes before its signed expiry (se), then read again, and added to each request's
 * query.
 */
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.Security.KeyVault.Secrets;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Azure.Storage
{
    public class KeyVaultManagedStorageSasDefinitionAuthenticationPolicy : HttpPipelinePolicy
    {
        /// <summary>
        /// A token whose se is time T is used until T minus five minutes; the first request after
        /// that fetches the secret again.
        /// </summary>
        private static readonly TimeSpan RefreshBeforeExpiry = TimeSpan.FromMinutes(5);

        private readonly SecretClient secretClient;
        private readonly string secretName;
        /// <summary>
        /// The semaphore admits one caller at a time, so concurrent requests that find the token
        /// stale fetch it only once. SemaphoreSlim offers both Wait and WaitAsync, so the blocking
        /// and async paths share it.
        /// </summary>
        private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The token stays null until the first fetch, and it is read and written only while
        /// refreshLock is held.
        /// </summary>
        private string sasToken;
        private DateTimeOffset refreshOn;

        public KeyVaultManagedStorageSasDefinitionAuthenticationPolicy(SecretClient secretClient, string secretName)
        {
            this.secretClient = secretClient ?? throw new ArgumentNullException(nameof(secretClient));
            this.secretName = secretName ?? throw new ArgumentNullException(nameof(secretName));
        }

        public override void Process(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            // With isAsync false, GetSasTokenAsync runs no await, so its task has already finished
            // and GetResult does not block on another thread.
            AddSasToken(message, GetSasTokenAsync(false, message.CancellationToken).GetAwaiter().GetResult());
            ProcessNext(message, pipeline);
        }

        public override async ValueTask ProcessAsync(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            AddSasToken(message, await GetSasTokenAsync(true, message.CancellationToken).ConfigureAwait(false));
            await ProcessNextAsync(message, pipeline).ConfigureAwait(false);
        }

        private static void AddSasToken(HttpMessage message, string token)
        {
            // A retry sends the same request again, which already carries the token.
            string query = message.Request.Uri.Query;
            if (!query.Contains(token))
            {
                // An empty query "" becomes "?sv=..." and a query "?comp=list" becomes
                // "?comp=list&sv=...".
                message.Request.Uri.Query = string.IsNullOrEmpty(query) ? "?" + token : query + "&" + token;
            }
        }

        private async Task<string> GetSasTokenAsync(bool isAsync, CancellationToken cancellationToken)
        {
            if (isAsync)
            {
                await refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                refreshLock.Wait(cancellationToken);
            }

            try
            {
                // The token is fetched when none is held yet or when the current time has reached
                // refreshOn.
                if (sasToken == null || DateTimeOffset.UtcNow >= refreshOn)
                {
                    KeyVaultSecret secret = isAsync
                        ? await secretClient.GetSecretAsync(secretName, cancellationToken: cancellationToken).ConfigureAwait(false)
                        : secretClient.GetSecret(secretName, cancellationToken: cancellationToken);
                    // A leading '?' is removed so that the token can follow a '&' in AddSasToken.
                    sasToken = secret.Value.TrimStart('?');
                    // When the token has no se parameter, GetSignedExpiry gives
                    // DateTimeOffset.MaxValue, so the fetched token is kept for the life of the
                    // policy.
                    refreshOn = GetSignedExpiry(sasToken) - RefreshBeforeExpiry;
                }

                return sasToken;
            }
            finally
            {
                // The lock is released even when the fetch throws. In that case sasToken and
                // refreshOn are left as they were, so the next request tries the fetch again.
                refreshLock.Release();
            }
        }

        private static DateTimeOffset GetSignedExpiry(string token)
        {
            // The token is split on '&'. The first parameter that starts with "se=" is taken and
            // URL-decoded, so escaped characters such as %3A become ':' before parsing.
            string expiry = token.Split('&')
                .Where(parameter => parameter.StartsWith("se=", StringComparison.Ordinal))
                .Select(parameter => WebUtility.UrlDecode(parameter.Substring(3)))
                .FirstOrDefault();
            // AssumeUniversal reads an expiry that has no offset as UTC.
            return expiry != null
                ? DateTimeOffset.Parse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)
                : DateTimeOffset.MaxValue;
        }
    }
}

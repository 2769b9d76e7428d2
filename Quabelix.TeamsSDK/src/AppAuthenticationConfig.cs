/*
 * Holds the app identity used to request outbound tokens and to check inbound ones: app ID,
 * password and token resource ID, all checked once at construction and read-only afterwards.
 */
using System;
using System.Security;
using JetBrains.Annotations;

namespace Quabelix.TeamsSDK
{
    /// <summary>
    /// Contains info about the application that can authenticate with the communication cloud.
    /// </summary>
    public sealed class AppAuthenticationConfig
    {
        public AppAuthenticationConfig(
            Guid appId,
            SecureString appPassword,
            [NotNull] string authTokenResourceId)
        {
            // An empty GUID counts as missing and is rejected with ArgumentNullException, the same
            // as a null argument.
            if (appId == Guid.Empty)
            {
                throw new ArgumentNullException(nameof(appId));
            }

            this.AppId = appId;

            if (appPassword == null)
            {
                throw new ArgumentNullException(nameof(appPassword));
            }

            // The caller must already have made the SecureString read-only; a writable one is
            // rejected, so the stored password cannot be changed afterwards.
            if (!appPassword.IsReadOnly())
            {
                throw new ArgumentException(@"App password must be read-only", nameof(appPassword));
            }

            this.AppPassword = appPassword;
            this.AuthTokenResourceId = authTokenResourceId ?? throw new ArgumentNullException(nameof(authTokenResourceId));
        }

        public Guid AppId { get; }

        public SecureString AppPassword { get; } 

        public string AuthTokenResourceId { get; }
    }
}

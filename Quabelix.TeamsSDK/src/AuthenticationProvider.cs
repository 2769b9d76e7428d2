/*
 * Authenticates the bot's HTTP traffic with its app identity. Outbound requests get a bearer token
 * obtained through ADAL with the app ID and password for the configured resource. Inbound requests
 * are accepted only when their bearer JWT validates against fixed issuers, the app ID as audience
 * and signing keys from an OpenID configuration document, and also carries a tenant ID claim. The
 * fetched configuration and its fetch time are shared by inbound calls and refreshed at most every
 * two hours.
 */
using JetBrains.Annotations;
using Microsoft.Graph.Communications.Client.Authentication;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Quabelix.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;

namespace Quabelix.TeamsSDK
{
    /// <summary>
    /// Implements authentication as Azure AD app.
    /// </summary>
    public class AuthenticationProvider : IRequestAuthenticationProvider
    {
        /// <summary>
        /// Source of the OpenID configuration whose signing keys check inbound tokens (appSettings
        /// "OpenIdConfigurationUrl").
        /// </summary>
        private static readonly string AuthDomain =
            System.Configuration.ConfigurationManager.AppSettings["OpenIdConfigurationUrl"] ?? "https://api.aps.skype.com/v1/.well-known/OpenIdConfiguration";

        /// <summary>
        /// Sign-in authority, {0} standing for the tenant (appSettings "SignInAuthority"). An authority
        /// set there is not one the public cloud knows, so it is not validated against the cloud.
        /// </summary>
        private static readonly string SignInAuthority = System.Configuration.ConfigurationManager.AppSettings["SignInAuthority"];

        /// <summary>
        /// Claim type whose value is returned as the tenant ID of a valid inbound request.
        /// </summary>
        private const string TenantIdClaimType = "http://schemas.microsoft.com/identity/claims/tenantid";

        private TimeSpan OpenIdConfigRefreshInterval { get; } = TimeSpan.FromHours(2);

        private OpenIdConnectConfiguration openIdConfiguration;

        /// <summary>
        /// Together with the null configuration, this forces a fetch on the first inbound request.
        /// </summary>
        private DateTime prevOpenIdConfigUpdateTimestamp = DateTime.MinValue;

        public AuthenticationProvider(
            [NotNull] AppAuthenticationConfig appAuthConfig,
            [NotNull] ILogger logger)
        {
            this.AppAuthConfig = appAuthConfig;
            this.Logger = logger;
        }

        /// <summary>
        /// Only tokens issued by one of these two issuers pass validation.
        /// </summary>
        private static IReadOnlyList<string> AuthIssuers { get; } = new []
        {
            "https://graph.microsoft.com",
            "https://api.botframework.com"
        };

        private AppAuthenticationConfig AppAuthConfig { get; }

        private ILogger Logger { get; }

        public async Task AuthenticateOutboundRequestAsync(
            [NotNull] HttpRequestMessage request,
            string tenant)
        {
            // A new context is created on each call for the tenant's authority; a blank tenant
            // uses the common authority.
            var context = new AuthenticationContext(GetAuthorityForTenant(tenant), SignInAuthority == null);

            var creds = new ClientCredential(
                this.AppAuthConfig.AppId.ToString(),
                new SecureClientSecret(this.AppAuthConfig.AppPassword));

            this.Logger.Info("Refreshing OAuth token");

            AuthenticationResult result;

            try
            {
                result = await context.AcquireTokenAsync(this.AppAuthConfig.AuthTokenResourceId, creds)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Failures are logged with the app ID and rethrown unchanged, so the request is
                // left without an Authorization header.
                this.Logger.Error()
                    .Message("Failed to generate token for client")
                    .Exception(e)
                    .Add(nameof(this.AppAuthConfig.AppId), this.AppAuthConfig.AppId)
                    .Write();

                throw;
            }

            this.Logger.Info()
                .Message("OAuth token cached")
                .Add("MinutesUntilExpiry", result.ExpiresOn.Subtract(DateTimeOffset.UtcNow).TotalMinutes)
                .Write();

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", result.AccessToken);
        }

        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Security.")]
        public async Task<RequestValidationResult> ValidateInboundRequestAsync(
            [NotNull] HttpRequestMessage request)
        {
            // A missing request, header or parameter gives a blank token and an invalid result,
            // with no configuration fetch.
            var token = request?.Headers?.Authorization?.Parameter;
            if (string.IsNullOrWhiteSpace(token))
            {
                return new RequestValidationResult { IsValid = false };
            }

            var validationParameters = await this.GetTokenValidationParametersAsync().ConfigureAwait(false);

            ClaimsPrincipal claimsPrincipal;
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                claimsPrincipal = tokenHandler.ValidateToken(token, validationParameters, out _);
            }
            catch (Exception e) when (e is SecurityTokenException || e is ArgumentException)
            {
                // SecurityTokenException and ArgumentException become an invalid result; other
                // validation exceptions, and failures while fetching the configuration, propagate
                // to the caller.
                this.Logger.Error()
                    .Message("Failed to verify token for inbound request")
                    .Exception(e)
                    .Add(nameof(this.AppAuthConfig.AppId), this.AppAuthConfig.AppId)
                    .Write();

                return new RequestValidationResult { IsValid = false };
            }

            var tenantClaim =
                claimsPrincipal.FindFirst(claim => claim.Type.Equals(TenantIdClaimType, StringComparison.Ordinal));

            // A token that validates but lacks a non-empty tenant ID claim is still refused.
            if (string.IsNullOrEmpty(tenantClaim?.Value))
            {
                return new RequestValidationResult { IsValid = false };
            }

            return new RequestValidationResult
            {
                IsValid = true,
                TenantId = tenantClaim.Value
            };
        }

        private static string GetAuthorityForTenant(string tenant)
        {
            // Null, empty or whitespace tenants fall back to "common"; any other value is inserted
            // verbatim as the authority's path segment.
            tenant = string.IsNullOrWhiteSpace(tenant) ? "common" : tenant;
            return string.Format(CultureInfo.InvariantCulture, SignInAuthority ?? "https://login.microsoftonline.com/{0}", tenant);
        }

        private async Task RefreshOpenIdConfigIfNecessaryAsync()
        {
            // Refetches when nothing is cached or the last fetch is over two hours old: after a
            // fetch at 10:00, a call at 11:59 reuses it while one at 12:01 fetches again. A new
            // ConfigurationManager is built each time, so caching rests on these two fields.
            if (this.openIdConfiguration == null ||
                DateTime.Now > this.prevOpenIdConfigUpdateTimestamp.Add(this.OpenIdConfigRefreshInterval))
            {
                this.Logger.Info("Updating OpenID configuration");
                var configurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(
                    AuthDomain, new OpenIdConnectConfigurationRetriever());

                this.openIdConfiguration = await configurationManager.GetConfigurationAsync(CancellationToken.None)
                    .ConfigureAwait(false);

                this.prevOpenIdConfigUpdateTimestamp = DateTime.Now;
            }
        }

        private async Task<TokenValidationParameters> GetTokenValidationParametersAsync()
        {
            await this.RefreshOpenIdConfigIfNecessaryAsync().ConfigureAwait(false);

            // The audience must equal the app ID in string form, and the signature must match one
            // of the cached configuration's signing keys.
            var validationParameters = new TokenValidationParameters
            {
                ValidIssuers = AuthIssuers,
                ValidAudience = this.AppAuthConfig.AppId.ToString(),
                IssuerSigningKeys = this.openIdConfiguration.SigningKeys
            };

            return validationParameters;
        }
    }
}

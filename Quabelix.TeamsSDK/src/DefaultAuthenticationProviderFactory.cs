/*
 * Builds one AuthenticationProvider per app configuration and gives each a logger created from the
 * injected factory for the AuthenticationProvider type; the factory holds no other state.
 */
using JetBrains.Annotations;
using Microsoft.Graph.Communications.Client.Authentication;
using Quabelix.Logging;

namespace Quabelix.TeamsSDK
{
    public class DefaultAuthenticationProviderFactory : IAuthenticationProviderFactory
    {
        private readonly ILoggerFactory loggerFactory;

        public DefaultAuthenticationProviderFactory(ILoggerFactory loggerFactory) =>
            this.loggerFactory = loggerFactory;

        public IRequestAuthenticationProvider Create(
            [NotNull] AppAuthenticationConfig appAuthConfig)
        {
            return new AuthenticationProvider(appAuthConfig, loggerFactory.Create(typeof(AuthenticationProvider)));
        }
    }
}

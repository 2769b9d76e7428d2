/*
 * Lets a configurator pick one IHostLifetime implementation for the service collection it wraps,
 * optionally with an options type set up through the options pattern. All four UseLifetime
 * overloads funnel into UseLifetimeImpl, which allows a single successful choice per instance and
 * registers the type as the IHostLifetime singleton.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Quabelix.Extensions.Hosting
{
    public class HostLifetimeConfigurationBuilder : IHostLifetimeConfigurationBuilder
    {
        private readonly IServiceCollection services;
        /// <summary>
        /// Set only after the type check passes, so a rejected type leaves the builder free to try
        /// again.
        /// </summary>
        private bool configured;

        public HostLifetimeConfigurationBuilder(IServiceCollection services)
        {
            this.services = services;
        }

        public void UseLifetime<THostLifetime, THostLifetimeOptions>(Action<THostLifetimeOptions> configureOptions)
            where THostLifetime : IHostLifetime
            where THostLifetimeOptions : class
        {
            UseLifetime<THostLifetimeOptions>(typeof(THostLifetime), configureOptions);
        }

        public void UseLifetime<THostLifetimeOptions>(Type hostLifetimeImplementationType, Action<THostLifetimeOptions> configureOptions)
            where THostLifetimeOptions : class
        {
            this.UseLifetimeImpl(hostLifetimeImplementationType, nameof(hostLifetimeImplementationType));

            // Options are registered only after UseLifetimeImpl succeeds; a second call or a bad
            // type throws before any options are added.
            OptionsServiceCollectionExtensions.Configure(this.services, configureOptions);
        }

        public void UseLifetime<THostLifetime>()
            where THostLifetime : IHostLifetime
        {
            this.UseLifetime(typeof(THostLifetime));
        }

        public void UseLifetime(Type hostLifetimeImplementationType)
        {
            this.UseLifetimeImpl(hostLifetimeImplementationType, nameof(hostLifetimeImplementationType));
        }

        private void UseLifetimeImpl(Type hostLifetimeImplementationType, string hostLifetimeImplementationTypeParamName)
        {
            if (this.configured)
            {
                throw new InvalidOperationException("Lifetime may only be configured once");
            }

            // A null type also fails here, since IsAssignableFrom returns false for null, giving
            // an ArgumentException rather than a null-reference error.
            if (!typeof(IHostLifetime).IsAssignableFrom(hostLifetimeImplementationType))
            {
                throw new ArgumentException($"The host lifetime implementation type must derive from {nameof(IHostLifetime)}", hostLifetimeImplementationTypeParamName);
            }

            this.configured = true;

            _ = ServiceCollectionServiceExtensions.AddSingleton(this.services, typeof(IHostLifetime), hostLifetimeImplementationType);
        }
    }
}

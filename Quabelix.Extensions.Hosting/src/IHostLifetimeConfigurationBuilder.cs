/*
 * Four ways to choose a host lifetime: by generic or runtime Type, each with or without a
 * configuration callback for a class options type.
 */
using Microsoft.Extensions.Hosting;
using System;

namespace Quabelix.Extensions.Hosting
{
    public interface IHostLifetimeConfigurationBuilder
    {
        void UseLifetime<THostLifetime, THostLifetimeOptions>(Action<THostLifetimeOptions> configureOptions) where THostLifetime : IHostLifetime
                                                                                                              where THostLifetimeOptions : class;

        /// <summary>
        /// The runtime Type form is checked against IHostLifetime only when called, not at compile
        /// time.
        /// </summary>
        void UseLifetime<THostLifetimeOptions>(Type hostLifetimeImplementationType, Action<THostLifetimeOptions> configureOptions) where THostLifetimeOptions : class;

        void UseLifetime<THostLifetime>() where THostLifetime : IHostLifetime;

        void UseLifetime(Type hostLifetimeImplementationType);
    }
}

/*
 * Adds command-line arguments as a source for both host and app configuration, after rejecting a
 * null builder or null args with ArgumentNullException.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System;

namespace Quabelix.Extensions.Hosting
{
    public static class HostBuilderExtensions
    {
        public static IHostBuilder ConfigureCommandLineArgs(this IHostBuilder hostBuilder, string[] args)
        {
            if (hostBuilder is null)
            {
                throw new ArgumentNullException(nameof(hostBuilder));
            }

            if (args is null)
            {
                throw new ArgumentNullException(nameof(args));
            }

            // Each source is appended behind any added earlier, so argument values win over
            // matching keys from those sources.
            return hostBuilder.ConfigureHostConfiguration(config => config.AddCommandLine(args))
                              .ConfigureAppConfiguration(config => config.AddCommandLine(args));
        }
    }
}

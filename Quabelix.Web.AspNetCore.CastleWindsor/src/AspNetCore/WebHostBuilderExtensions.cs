/*
 * Lets a web host use a startup instance: it is registered as the host's startup, and, as with a
 * startup type, the application (where MVC finds controllers) is the startup's assembly.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

namespace Quabelix.Web.AspNetCore
{
    public static class WebHostBuilderExtensions
    {
        public static IWebHostBuilder UseStartup(this IWebHostBuilder webHostBuilder, IStartup startup)
        {
            if (startup == null)
            {
                throw new ArgumentNullException(nameof(startup));
            }

            return webHostBuilder
                .UseSetting(WebHostDefaults.ApplicationKey, startup.GetType().Assembly.GetName().Name)
                .ConfigureServices(services => services.AddSingleton<Microsoft.AspNetCore.Hosting.IStartup>(new StartupAdapter(startup)));
        }

        /// <summary>
        /// ASP.NET Core 2.2's ConfigureKestrel, which the 2.3 packages (the 2.1 line, whose HTTPS
        /// runs under Mono) do not have: configures the Kestrel options of the host.
        /// </summary>
        public static IWebHostBuilder ConfigureKestrel(this IWebHostBuilder webHostBuilder, Action<KestrelServerOptions> options)
        {
            return webHostBuilder.ConfigureServices(services => services.Configure(options));
        }

        private sealed class StartupAdapter : Microsoft.AspNetCore.Hosting.IStartup
        {
            private readonly IStartup startup;

            public StartupAdapter(IStartup startup)
            {
                this.startup = startup;
            }

            public IServiceProvider ConfigureServices(IServiceCollection services)
            {
                startup.ConfigureServices(services);
                return services.BuildServiceProvider();
            }

            public void Configure(IApplicationBuilder app)
            {
                startup.Configure(app);
            }
        }
    }
}

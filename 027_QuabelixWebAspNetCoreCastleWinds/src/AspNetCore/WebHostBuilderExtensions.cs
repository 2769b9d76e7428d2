/*
 * Lets a web host use a startup instance: it is registered as the host's startup, and, as with a
 * startup type, the application (where MVC finds controllers) is the startup's assembly.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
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

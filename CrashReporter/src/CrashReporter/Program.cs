using System.Collections.Specialized;
using System.Configuration;
using NLog;
using Topshelf;

namespace CrashReporter
{
    public static class Program
    {
        public static void Main() // Important not to take arguments (unless specifically needed)
        {
            // Get config settings
            NameValueCollection serviceSettings = (NameValueCollection)ConfigurationManager.GetSection("serviceConfig");

            // The service name, description and display name all come from the serviceConfig
            // section.
            HostFactory.New(x =>
            {
                x.SetServiceName(serviceSettings["name"]);
                x.SetDescription(serviceSettings["description"]);
                x.SetDisplayName(serviceSettings["displayName"]);

                x.Service<CrashReporterService>(sc =>
                {
                    sc.ConstructUsing(() => new CrashReporterService());
                    sc.WhenStarted(s => s.Start());
                    sc.WhenStopped(s => s.Stop());
                });
                x.StartAutomatically();

                x.UseNLog(LogManager.LogFactory);
                // Restart delay is in minutes, so 1 means the service restarts one minute after
                // each failure.
                x.EnableServiceRecovery(rc => { rc.RestartService(1); }); // Always restart after 1 minute
            }).Run();
        }
    }
}

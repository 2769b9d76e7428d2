/*
 * Hosts CrashReporterService as a Windows service through Topshelf, naming it from the
 * serviceConfig section, starting it automatically with a delay and routing Topshelf logging to
 * NLog.
 */
using NLog;
using System.Collections.Specialized;
using System.Configuration;
using Topshelf;

namespace Quabelix.CrashReporter
{
    public static class Program
    {
        public static void Main()
        {
            NameValueCollection serviceSettings = (NameValueCollection)ConfigurationManager.GetSection("serviceConfig");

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

                x.StartAutomaticallyDelayed();
                x.UseNLog(LogManager.LogFactory);
                // The service restarts one minute after its first and second failures and fifteen
                // minutes after any later failure, and the failure count resets after one day.
                x.EnableServiceRecovery(rc =>
                {
                    rc.RestartService(1);
                    rc.RestartService(1);
                    rc.RestartService(15);
                    rc.SetResetPeriod(1);
                });
            }).Run();
        }
    }
}

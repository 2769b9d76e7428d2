using System;
using NLog;
using Quabelix.Extensions.Hosting;
using Quabelix.Util;
using Topshelf;
using Topshelf.Runtime;

namespace TeamsGatewayV3
{
    internal static class Program
    {
        private const string ServiceName = "PexTeamsConnector";
        private const string ServiceDisplayName = "Example Teams Connector Service";

        public static int Main()
        {
            // Suppresses error message displayed by the process if gets an error while accessing an unreachable media.
            // Such as a floppy disk drive or a network share.
            Kernel32.SetErrorMode(Kernel32.ErrorModes.SEM_FAILCRITICALERRORS);

            LogFactory nlogLogFactory =
                NLog.LogManager.LogFactory; // We need to assign this before Topshelf installs a listener.

            var hostConfigurator = Topshelf.HostFactory.New(host =>
            {
                host.SetServiceName(ServiceName);
                host.SetDisplayName(ServiceDisplayName);
                host.SetDescription(ServiceDisplayName);

                host.RunAsNetworkService();
                host.StartManually();

                host.UseNLog(nlogLogFactory);

                host.Service<AppServiceControl>(hostSettings =>
                    new AppServiceControl(hostSettings, nlogLogFactory, new ApplicationHostBuilderBuilder(),
                        typeof(ApplicationFaultPolicy)));

                host.SetStartTimeout(TimeSpan.FromMinutes(3));
                host.SetStopTimeout(TimeSpan.FromMinutes(3));

                host.EnableServiceRecovery(recoveryConfigurator =>
                {
                    recoveryConfigurator.RestartService(1);
                    recoveryConfigurator.RestartService(1);
                    recoveryConfigurator.SetResetPeriod(1);
                });
            });

            return (int) hostConfigurator.Run();
        }
    }
}

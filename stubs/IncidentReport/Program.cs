// Stand-in for the incident-report (ACR) endpoint: the program. Options: --port (17080), --records
// (the folder the received reports are written to, ./incidents).
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.IncidentReport
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = StubHost.ParseOptions(args);
            var server = new IncidentReportServer(options.Option("records", "incidents"), int.Parse(options.Option("port", "17080")));
            StubHost.RunUntilEnded("Incident-report stand-in", server.BaseUri);
        }
    }
}

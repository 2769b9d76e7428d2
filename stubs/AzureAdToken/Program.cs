// Stand-in for the Azure AD client-secret token endpoint: the program. Options: --port (17444),
// --client <id>=<secret> (repeatable: the registered applications).
using System.Collections.Generic;
using System.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.AzureAdToken
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = StubHost.ParseOptions(args);
            Dictionary<string, string> clients = (options.TryGetValue("client", out List<string> values) ? values : new List<string>())
                .Select(client => client.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair[1]);
            var server = new AzureAdTokenServer(clients, SelfSignedCertificate.Create(), int.Parse(options.Option("port", "17444")));
            StubHost.RunUntilEnded("Azure AD token stand-in (authority host)", server.AuthorityHost);
        }
    }
}

// Stand-in for the managed-identity (IMDS) token endpoint: the program. Option: --port (17081).
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.ManagedIdentity
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = StubHost.ParseOptions(args);
            var server = new ManagedIdentityServer(int.Parse(options.Option("port", "17081")));
            StubHost.RunUntilEnded("Managed-identity token stand-in", server.TokenEndpointUri);
        }
    }
}

// Stand-in for Azure Key Vault's managed storage SAS definitions: the program. Options: --port
// (17443), --account and --key (the storage account; azurite's development account by default),
// --sas-definition <name> (repeatable; "crash" by default), --authority (the sign-in authority the
// challenge names, https://127.0.0.1:17444/tenant by default).
using System.Collections.Generic;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.KeyVault
{
    public static class Program
    {
        private const string DevelopmentAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        public static void Main(string[] args)
        {
            var options = StubHost.ParseOptions(args);
            var server = new KeyVaultServer(
                options.Option("account", "devstoreaccount1"),
                options.Option("key", DevelopmentAccountKey),
                options.TryGetValue("sas-definition", out List<string> definitions) ? definitions : new List<string> { "crash" },
                options.Option("authority", "https://127.0.0.1:17444/tenant"),
                SelfSignedCertificate.Create(),
                int.Parse(options.Option("port", "17443")));
            StubHost.RunUntilEnded("Key Vault stand-in", server.VaultUri);
        }
    }
}

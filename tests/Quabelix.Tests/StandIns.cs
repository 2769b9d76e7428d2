using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Quabelix.Tests
{
    /// <summary>
    /// The stand-ins the tests run against, set up once per test run where the test settings
    /// (App.config) expect them: the sign-in stand-in, the Teams stand-in's directory file, and the
    /// gateway's server certificate (stubs/certificate) in the LocalMachine store.
    /// </summary>
    internal static class StandIns
    {
        /// <summary>The test collection of the tests that change the Teams directory file or hold the Teams media platform (one a process): they run one at a time.</summary>
        public const string TeamsCollection = "Teams stand-ins";

        /// <summary>The Teams directory every test starts from: users, and meetings of tenant-1.</summary>
        public static readonly JObject TeamsDirectory = JObject.Parse(@"{
  users: [
    { id: 'u-ada', mail: 'ada@contoso.test', displayName: 'Ada Lovelace', photo: 'ada.jpg' },
    { id: 'u-alan', mail: 'alan@contoso.test', displayName: 'Alan Turing' }
  ],
  meetings: [
    { id: 'm-1', vtcId: '1001', tenantId: 'tenant-1', organizer: 'u-ada',
      participants: [ { id: 'p-ada', user: 'u-ada' }, { id: 'p-guest', guest: 'Visitor' } ] },
    { id: 'm-2', vtcId: '1002', tenantId: 'tenant-1', organizer: 'u-ada', participants: [ { id: 'p-ada', user: 'u-ada' } ] },
    { id: 'm-3', vtcId: '1003', tenantId: 'tenant-1', organizer: 'u-alan', participants: [ { id: 'p-alan', user: 'u-alan' } ] }
  ]
}");

        private static readonly Lazy<SignInStandIn.SignInService> SignIn = new Lazy<SignInStandIn.SignInService>(() =>
        {
            int port = new Uri(ConfigurationManager.AppSettings["OpenIdConfigurationUrl"]).Port;
            var service = new SignInStandIn.SignInService(port, "https://graph.microsoft.com", SignInStandIn.LoopbackCertificate.Ensure(SignInStandIn.LoopbackCertificate.DefaultFolder));
            service.Start();
            WriteTeamsDirectory(TeamsDirectory);
            return service;
        });

        /// <summary>Puts the stand-in server certificate into the LocalMachine store (idempotent), once a run; its thumbprint.</summary>
        private static readonly Lazy<string> ServerCertificate = new Lazy<string>(() =>
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "certificate", "make-certificate.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
            }

            using (var script = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "stubs", "certificate", "make-certificate.sh"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            }))
            {
                string thumbprint = script!.StandardOutput.ReadToEnd().Trim();
                script.WaitForExit();
                return thumbprint;
            }
        });

        public static string ServerCertificateThumbprint => ServerCertificate.Value;

        public static void Start() => _ = SignIn.Value;

        /// <summary>Writes the directory file whole, by renaming a new file over it, so the Teams stand-in never reads it half written.</summary>
        public static void WriteTeamsDirectory(JObject directory)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["TeamsStandInDirectory"]);
            File.WriteAllText(path + ".new", directory.ToString());
            if (File.Exists(path))
            {
                File.Replace(path + ".new", path, null);
            }
            else
            {
                File.Move(path + ".new", path);
            }
        }
    }
}

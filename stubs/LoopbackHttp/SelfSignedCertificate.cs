// Stand-in support (stubs/): a self-signed certificate for 127.0.0.1, made with the openssl command
// (Mono has no CertificateRequest), for the HTTPS stand-ins.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Stubs.LoopbackHttp
{
    public static class SelfSignedCertificate
    {
        public static X509Certificate2 Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stub-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
                OpenSsl(dir, "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:stub -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                return new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "stub", X509KeyStorageFlags.Exportable);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        private static void OpenSsl(string dir, string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("openssl " + arguments + " failed: " + error);
                }
            }
        }
    }
}

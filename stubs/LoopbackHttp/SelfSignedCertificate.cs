// Stand-in support (stubs/): a self-signed certificate for 127.0.0.1 (server and client use), made with
// the openssl command (Mono has no CertificateRequest), for the HTTPS stand-ins; the PKCS#12 uses the
// SHA1/3DES algorithms Mono can read.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Quabelix.Stubs.LoopbackHttp
{
    public static class SelfSignedCertificate
    {
        /// <summary>Makes the certificate in a folder of its own, which it then deletes.</summary>
        public static X509Certificate2 Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "stub-cert-" + Guid.NewGuid().ToString("N"));
            try
            {
                return Create(dir);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Writes cert.pem, key.pem and cert.pfx into <paramref name="directory"/> (for curl and for
        /// a trust store) and loads the PFX.
        /// </summary>
        public static X509Certificate2 Create(string directory)
        {
            Directory.CreateDirectory(directory);
            OpenSsl(directory, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -addext extendedKeyUsage=serverAuth,clientAuth");
            OpenSsl(directory, "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass:stub -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(File.ReadAllBytes(Path.Combine(directory, "cert.pfx")), "stub", X509KeyStorageFlags.Exportable);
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

// Stand-in MCU: makes the self-signed certificate (CN and IP 127.0.0.1, server and client use) the
// stand-in serves HTTPS with and presents to the gateway. Made with openssl, as Mono has no
// CertificateRequest; the PKCS#12 uses the SHA1/3DES algorithms Mono can read.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace McuStandIn
{
    public static class SelfSignedCertificate
    {
        private const string Password = "mcu";

        /// <summary>
        /// Writes cert.pem, key.pem and cert.pfx into <paramref name="directory"/> (for curl and for
        /// a trust store) and loads the PFX.
        /// </summary>
        public static X509Certificate2 Create(string directory)
        {
            Directory.CreateDirectory(directory);
            string cert = Path.Combine(directory, "cert.pem");
            string key = Path.Combine(directory, "key.pem");
            string pfx = Path.Combine(directory, "cert.pfx");

            Run("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1" +
                " -addext subjectAltName=IP:127.0.0.1 -addext extendedKeyUsage=serverAuth,clientAuth" +
                $" -keyout \"{key}\" -out \"{cert}\"");
            Run($"pkcs12 -export -in \"{cert}\" -inkey \"{key}\" -out \"{pfx}\" -passout pass:{Password}" +
                " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");

            return new X509Certificate2(pfx, Password, X509KeyStorageFlags.Exportable);
        }

        private static void Run(string arguments)
        {
            var startInfo = new ProcessStartInfo("openssl", arguments)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("openssl " + arguments + " failed: " + error);
                }
            }
        }
    }
}

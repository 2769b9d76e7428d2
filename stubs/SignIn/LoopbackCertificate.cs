// Stand-in helper: makes a certificate authority and a server certificate for 127.0.0.1/localhost with
// openssl (once, in a folder), and makes Mono trust that authority for the current user, so the
// sign-in stand-in can serve HTTPS that the project's HTTP clients accept.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace SignInStandIn
{
    public static class LoopbackCertificate
    {
        private const string Password = "loopback";

        public static string DefaultFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "signin-standin");

        public static X509Certificate2 Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            string pfx = Path.Combine(folder, "server.pfx");
            string ca = Path.Combine(folder, "ca.pem");
            if (!File.Exists(pfx))
            {
                string ext = Path.Combine(folder, "server.ext");
                File.WriteAllText(ext, "subjectAltName=DNS:127.0.0.1,IP:127.0.0.1,DNS:localhost\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n");
                Run(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj \"/CN=Loopback stand-in CA\" -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign");
                Run(folder, "openssl", "req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=127.0.0.1");
                Run(folder, "openssl", "x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out server.pem -days 3650 -extfile server.ext");
                // Mono reads PKCS#12 files made with these (older) algorithms.
                Run(folder, "openssl", "pkcs12 -export -in server.pem -inkey server.key -certfile ca.pem -out server.pfx -passout pass:" + Password + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            }

            // Mono checks server certificates against two trust stores (the managed chain and the native
            // TLS library); the authority goes into both, for the current user.
            var authority = new X509Certificate2(ca);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, authority.Thumbprint, false).Count == 0)
                {
                    store.Add(authority);
                }
            }

            // The native library reads a hashed folder of PEM files (what cert-sync fills, which would also
            // drop every other certificate there).
            string nativeTrust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(nativeTrust);
            string hash = Run(folder, "openssl", "x509 -in ca.pem -noout -subject_hash").Trim();
            File.Copy(ca, Path.Combine(nativeTrust, hash + ".0"), true);

            return new X509Certificate2(pfx, Password, X509KeyStorageFlags.Exportable);
        }

        private static string Run(string folder, string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(file + " " + arguments + " failed: " + error.Result);
                }

                return output;
            }
        }
    }
}

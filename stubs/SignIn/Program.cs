// Stand-in for the cloud sign-in service, run as a program: SignInStandIn [port] [issuer] [certificate folder].
// Serves until Enter is pressed or the process is stopped.
using System;
using System.Threading;

namespace SignInStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 44300;
            string issuer = args.Length > 1 ? args[1] : "https://graph.microsoft.com";
            string folder = args.Length > 2 ? args[2] : LoopbackCertificate.DefaultFolder;

            using (var service = new SignInService(port, issuer, LoopbackCertificate.Ensure(folder)))
            {
                service.Start();
                Console.WriteLine("Sign-in stand-in listening on " + service.BaseUrl);
                if (Console.IsInputRedirected)
                {
                    Thread.Sleep(Timeout.Infinite);
                }

                Console.ReadLine();
            }
        }
    }
}

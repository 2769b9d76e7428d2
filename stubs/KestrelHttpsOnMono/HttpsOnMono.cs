// Stand-in for Kestrel's own HTTPS connection adapter (ListenOptions.UseHttps) under Mono. After each
// handshake Kestrel 2.2's adapter reads SslStream.HashStrength, which Mono's SslStream does not
// implement (it throws), so Kestrel drops every HTTPS connection unanswered. Under Mono this adapter
// does the same handshake from the same options (server certificate, protocols, client certificate
// mode and validation, revocation check) and hands the client certificate to the request, without
// reading the connection-information properties; elsewhere Kestrel's own adapter is used.
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core.Adapter.Internal;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace KestrelHttpsOnMono
{
    public static class ListenOptionsHttps
    {
        public static ListenOptions UseHttps(ListenOptions listenOptions, HttpsConnectionAdapterOptions httpsOptions)
        {
            if (System.Type.GetType("Mono.Runtime") == null)
            {
                return ListenOptionsHttpsExtensions.UseHttps(listenOptions, httpsOptions);
            }

            listenOptions.ConnectionAdapters.Add(new HttpsConnectionAdapter(httpsOptions));
            return listenOptions;
        }

        private sealed class HttpsConnectionAdapter : IConnectionAdapter
        {
            private readonly HttpsConnectionAdapterOptions options;

            public HttpsConnectionAdapter(HttpsConnectionAdapterOptions options)
            {
                this.options = options;
            }

            public bool IsHttps => true;

            public async Task<IAdaptedConnection> OnConnectionAsync(ConnectionAdapterContext context)
            {
                var sslStream = new SslStream(context.ConnectionStream, false, ValidateClientCertificate);
                await sslStream.AuthenticateAsServerAsync(
                    options.ServerCertificate, options.ClientCertificateMode != ClientCertificateMode.NoCertificate, options.SslProtocols, options.CheckCertificateRevocation).ConfigureAwait(false);

                X509Certificate remote = sslStream.RemoteCertificate;
                context.Features.Set<ITlsConnectionFeature>(new TlsConnectionFeature { ClientCertificate = remote == null ? null : remote as X509Certificate2 ?? new X509Certificate2(remote) });
                return new AdaptedConnection(sslStream);
            }

            private bool ValidateClientCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                if (certificate == null)
                {
                    return options.ClientCertificateMode != ClientCertificateMode.RequireCertificate;
                }

                return options.ClientCertificateValidation == null
                    ? errors == SslPolicyErrors.None
                    : options.ClientCertificateValidation(certificate as X509Certificate2 ?? new X509Certificate2(certificate), chain, errors);
            }
        }

        private sealed class AdaptedConnection : IAdaptedConnection
        {
            public AdaptedConnection(Stream connectionStream)
            {
                ConnectionStream = connectionStream;
            }

            public Stream ConnectionStream { get; }

            public void Dispose() => ConnectionStream.Dispose();
        }
    }
}

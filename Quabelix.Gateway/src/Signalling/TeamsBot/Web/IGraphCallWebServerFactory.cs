/*
 * Creates a call web server from a listening address and port, a public FQDN and port, and a
 * certificate thumbprint, and releases it.
 */
using System.Net;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
    public interface IGraphCallWebServerFactory
    {
        IGraphCallWebServer Create(
            IPAddress listeningIpAddress, int listeningPort, string publicFqdn, int publicPort, string serverCertThumbprint);
        void Release(IGraphCallWebServer botWebApiServer);
    }
}

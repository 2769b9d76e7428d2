/*
 * Creates web server hosts on an IP endpoint, either plain HTTP or HTTPS with a server certificate
 * thumbprint and an optional client certificate validator.
 */
using System.Net;

using Quabelix.Web.AspNetCore;
using Quabelix.Web.Util.Authentication;

namespace Quabelix.Gateway.Signalling
{
    public interface IWebServerFactory
    {
        IWebServerHost CreateHttpServer(IPEndPoint ipEndPoint, IStartup startup);
        IWebServerHost CreateHttpsServer(IPEndPoint ipEndPoint, IStartup startup, string serverCertThumbprint, ICertificateValidator clientCertificateValidator = null);
    }
}

using System.Net;
using Microsoft.AspNetCore.Hosting;
using Quabelix.Util.WebApi.Authentication;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Provides methods to create IWebHost instances for serving up HTTP content
    /// </summary>
    public interface IWebHostFactory
    {
        /// <summary>
        /// Creates a new, unstarted, <see cref="IWebHost"/>.
        /// </summary>
        /// <param name="ipEndPoint">
        /// The server IP address and port to listen for connections on.
        /// </param>
        /// <param name="startup">
        /// The startup object that will be called by the web host to configure the service.
        /// The startup object should normally have a constructor that looks like [your startup class](IDependency1, IDependency2,...).
        /// </param>
        IWebHost CreateHttpServer(IPEndPoint ipEndPoint, IStartup startup);

        /// <summary>
        /// Creates a new, unstarted, <see cref="IWebHost"/> that uses HTTPS.
        /// </summary>
        /// <param name="ipEndPoint">
        /// The server IP address and port to listen for connections on.
        /// </param>
        /// <param name="startup">
        /// The startup object that will be called by the web host to configure the service.
        /// The startup object should normally have a constructor that looks like [your startup class](IDependency1, IDependency2, ...). 
        /// </param>
        /// <param name="serverCertThumbprint">
        /// The thumbprint of the server certificate to use for HTTPS.
        /// The certificate should be installed in the Windows certificate store of the local machine or the current user.
        /// </param>
        /// <param name="clientCertificateValidator">
        /// Optional certificate validator used to validate client certificates when doing mutually authenticated
        /// TLS/SSL connections
        /// </param>
        IWebHost CreateHttpsServer(IPEndPoint ipEndPoint, IStartup startup, string serverCertThumbprint, ICertificateValidator clientCertificateValidator = null);
    }
}

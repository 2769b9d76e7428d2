/*
 * Builds a web server host from a delegate that configures the host builder.
 */
using System;
using Microsoft.AspNetCore.Hosting;

namespace Quabelix.Web.AspNetCore
{
    public interface IWebServerHostFactory
    {
        IWebServerHost CreateHost(Func<IWebHostBuilder, IWebHostBuilder> configure);
    }
}

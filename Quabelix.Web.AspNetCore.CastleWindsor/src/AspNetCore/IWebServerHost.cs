/*
 * A web server that can be started and stopped asynchronously and is released by disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quabelix.Web.AspNetCore
{
    public interface IWebServerHost : IDisposable
    {
        Task StartAsync(CancellationToken cancellationToken = default);

        Task StopAsync(CancellationToken cancellationToken = default);
    }
}

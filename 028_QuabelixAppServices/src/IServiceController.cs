/*
 * Defines a disposable controller that starts and stops asynchronously.
 */
using System;
using System.Threading.Tasks;


namespace Quabelix.AppServices
{
    public interface IServiceController : IDisposable
    {
        Task StartAsync();
        Task StopAsync();
    }
}

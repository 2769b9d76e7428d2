/*
 * Web server that starts and stops asynchronously and exposes its notification callback URL.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
    public interface IGraphCallWebServer
    {
        Uri CallControlNotificationCallbackUrl { get; }

        Task StartAsync();
        Task StopAsync();
    }
}

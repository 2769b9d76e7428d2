/*
 * Contract for producing a configured but not yet built host builder from a configurator.
 */
using Microsoft.Extensions.Hosting;

namespace Quabelix.Extensions.Hosting
{
    public interface IApplicationHostBuilderBuilder
    {
        IHostBuilder BuildHostBuilder(IApplicationHostConfigurator configurator, string[] args = null);
    }
}

// Stand-in for Castle.Windsor.Extensions.DependencyInjection (not served): the host builder extension.
using Castle.Windsor;
using Castle.Windsor.Extensions.DependencyInjection;

namespace Microsoft.Extensions.Hosting
{
    public static class WindsorHostBuilderExtensions
    {
        public static IHostBuilder UseWindsorContainerServiceProvider(this IHostBuilder hostBuilder)
        {
            return hostBuilder.UseServiceProviderFactory<IWindsorContainer>(new WindsorServiceProviderFactory());
        }
    }
}

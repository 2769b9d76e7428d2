/*
 * Lets a component add its own registrations to an ASP.NET Core service collection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Quabelix.Web.AspNetCore
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

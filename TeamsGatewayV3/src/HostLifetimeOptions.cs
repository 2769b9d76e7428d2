/*
 * Options for HostLifetime, reusing SuppressStatusMessages from ConsoleLifetimeOptions.
 */
using Microsoft.Extensions.Hosting;

namespace TeamsGatewayV3
{
    public class HostLifetimeOptions : ConsoleLifetimeOptions
    {
    }
}

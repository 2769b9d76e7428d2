/*
 * Route segments for the health endpoints: the health prefix plus the probe, status and properties
 * routes.
 */
namespace Quabelix.Gateway.Signalling.HealthProbe
{
    public static class RouteConstants
    {
        public const string HealthProbeRoutePrefix = "health";
        public const string HealthProbeRoute = "probe";
        public const string ChangeStatusRoute = "status";
        public const string PropertiesRoute = "properties";
    }
}

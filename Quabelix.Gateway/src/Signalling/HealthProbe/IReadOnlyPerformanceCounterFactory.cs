/*
 * Factory that creates counters by category, counter and instance name, and takes them back
 * through Release.
 */
namespace Quabelix.Gateway.Signalling.HealthProbe
{
    public interface IReadOnlyPerformanceCounterFactory
    {
        IReadOnlyPerformanceCounter Create(string categoryName, string counterName, string instanceName);

        void Release(IReadOnlyPerformanceCounter performanceCounter);
    }
}

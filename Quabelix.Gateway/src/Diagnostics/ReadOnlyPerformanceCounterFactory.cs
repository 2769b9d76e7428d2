/*
 * Creates a new ReadOnlyPerformanceCounter from category, counter and instance names on each call,
 * and releases one by disposing it, so a counter must not be used after Release.
 */
using Quabelix.Gateway.Signalling.HealthProbe;

namespace Quabelix.Diagnostics
{
    public class ReadOnlyPerformanceCounterFactory : IReadOnlyPerformanceCounterFactory
    {
        public IReadOnlyPerformanceCounter Create(string categoryName, string counterName, string instanceName)
        {
            return new ReadOnlyPerformanceCounter(categoryName, counterName, instanceName);
        }

        public void Release(IReadOnlyPerformanceCounter performanceCounter)
        {
            performanceCounter.Dispose();
        }
    }
}

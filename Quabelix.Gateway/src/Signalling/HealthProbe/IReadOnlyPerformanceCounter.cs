/*
 * Read-only view of one performance counter: its identifying names and type, plus raw samples or
 * computed values, released through disposal.
 */
using System.Diagnostics;

namespace Quabelix.Gateway.Signalling.HealthProbe
{
    public interface IReadOnlyPerformanceCounter : System.IDisposable
    {
        string CategoryName { get; }

        string CounterName { get; }

        string InstanceName { get; }

        PerformanceCounterType CounterType { get; }

        CounterSample NextSample();

        float NextValue();
    }
}

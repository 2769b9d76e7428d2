/*
 * Wraps one system performance counter that is opened read-only, behind the read-only counter
 * interface. The constructor checks that the category and counter exist, so a wrong name fails at
 * construction with an InvalidOperationException. Every member then passes straight through to the
 * wrapped counter. Disposal comes from the thread-safe base class, which calls back into
 * Dispose(bool).
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Quabelix.Util;

namespace Quabelix.Gateway.Signalling.HealthProbe
{
    [ExcludeFromCodeCoverage]
    public sealed class ReadOnlyPerformanceCounter : ThreadSafeDisposable, IReadOnlyPerformanceCounter
    {
        private readonly PerformanceCounter performanceCounter;

        //---------------------------------------------------------------------
        public ReadOnlyPerformanceCounter(string categoryName, string counterName, string  instanceName)
        {
            // The category is checked first, so the error message can name which of the two names
            // is missing.
            if (!PerformanceCounterCategory.Exists(categoryName))
            {
                throw new InvalidOperationException("Performance counter category '" + categoryName + "' does not exist!");
            }

            if (!PerformanceCounterCategory.CounterExists(counterName, categoryName))
            {
                throw new InvalidOperationException("Performance counter '" + counterName + "' does not exist in category '" + categoryName + "'!");
            }

            // The instance name is not checked here; read-only mode keeps this wrapper from
            // changing counter values.
            performanceCounter = new PerformanceCounter(categoryName, counterName, instanceName, readOnly: true);
        }
        
        //---------------------------------------------------------------------
        public string CategoryName => performanceCounter.CategoryName;

        public string CounterName => performanceCounter.CounterName;

        public string InstanceName => performanceCounter.InstanceName;

        public PerformanceCounterType CounterType => performanceCounter.CounterType;

        public CounterSample NextSample() => performanceCounter.NextSample();

        /// <summary>
        /// For counter types that are computed from two samples, the first call returns 0.
        /// </summary>
        public float NextValue() => performanceCounter.NextValue();
        
        //---------------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // The counter is released only on an explicit dispose, not from a finalizer path.
            if (disposing)
            {
                performanceCounter.Dispose();
            }
        }
    }
}

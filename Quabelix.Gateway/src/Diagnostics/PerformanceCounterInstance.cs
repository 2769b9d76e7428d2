/*
 * Wraps a counter instance name in a readonly struct. Conversion from string must be explicit and
 * rejects null; conversion back to string is implicit. A default value of the struct holds a null
 * name.
 */
using System;

namespace Quabelix.Diagnostics
{
    /// <summary>The name of a performance counter's instance, such as "_Total".</summary>
    public readonly struct PerformanceCounterInstance
    {
        private readonly string name;

        private PerformanceCounterInstance(string name)
        {
            this.name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public static explicit operator PerformanceCounterInstance(string name) => new PerformanceCounterInstance(name);

        public static implicit operator string(PerformanceCounterInstance instance) => instance.name;

        public override string ToString() => name;
    }
}

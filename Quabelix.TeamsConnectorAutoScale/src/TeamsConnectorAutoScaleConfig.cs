/*
 * Holds the autoscaler's settings, parsing the numeric ones from their string form once, when the
 * object is built.
 */
using System.Globalization;

namespace Quabelix.TeamsConnectorAutoScale
{
    public class TeamsConnectorAutoScaleConfig
    {
        public TeamsConnectorAutoScaleConfig(string scaleSetId, string lookupTimeInMin, string cpuDownScaleThresholdInPercent,
            string cpuUpScaleThresholdInPercent, string minNumNodes, string tablePrefix, string diagnosticsStorageAccountConnectionString)
        {
            ScaleSetId = scaleSetId;
            // Parsing uses the invariant culture, so a threshold such as "75.5" reads the same on
            // any machine locale. A null or malformed value throws here, before any scaling step
            // runs.
            LookupTimeInMin = int.Parse(lookupTimeInMin, CultureInfo.InvariantCulture);
            CPUDownScaleThresholdInPercent = double.Parse(cpuDownScaleThresholdInPercent, CultureInfo.InvariantCulture);
            CPUUpScaleThresholdInPercent = double.Parse(cpuUpScaleThresholdInPercent, CultureInfo.InvariantCulture);
            MinNumNodes = int.Parse(minNumNodes, CultureInfo.InvariantCulture);
            TablePrefix = tablePrefix;
            DiagnosticsStorageAccountConnectionString = diagnosticsStorageAccountConnectionString;
        }

        public string ScaleSetId { get; }
        public int LookupTimeInMin { get; }
        public double CPUDownScaleThresholdInPercent { get; }
        public double CPUUpScaleThresholdInPercent { get; }
        /// <summary>
        /// This is the floor for scale-down. GetInstancesToKill takes at most the metric count
        /// minus it, and DeallocateInstancesAsync stops once the running VMs reach it.
        /// </summary>
        public int MinNumNodes { get; }
        public string TablePrefix { get; }
        public string DiagnosticsStorageAccountConnectionString { get; }
    }
}

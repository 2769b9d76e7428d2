using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Extensions.Logging;

namespace Quabelix.TeamsConnectorAutoScale
{
    public class ScaleSetManager
    {
        // The counter the nodes' diagnostics write, the one the gateway's health probe reads.
        public const string CpuCounterName = @"\Processor(_Total)\% Processor Time";

        private readonly TeamsConnectorAutoScaleConfig config;
        private readonly ILogger logger;

        public ScaleSetManager(TeamsConnectorAutoScaleConfig config, AzureCredentials credentials, AzureEnvironment azureEnvironment, ILogger logger)
        {
            this.config = config;
            this.logger = logger;
        }

        // Each node's (by host name) average CPU over the look-up time, from the VM diagnostics metrics
        // tables: <TablePrefix><yyyyMMdd of the first day>, a new one every few days, with rows of
        // Host, CounterName, Average and TIMESTAMP (the start of the sample).
        public Dictionary<string, double> GetMetricsFromTable()
        {
            DateTime from = DateTime.UtcNow.AddMinutes(-config.LookupTimeInMin);
            string filter = TableQuery.CombineFilters(
                TableQuery.GenerateFilterConditionForDate("TIMESTAMP", QueryComparisons.GreaterThanOrEqual, from),
                TableOperators.And,
                TableQuery.GenerateFilterCondition("CounterName", QueryComparisons.Equal, CpuCounterName));

            var rows = new List<DynamicTableEntity>();
            var tableClient = CloudStorageAccount.Parse(config.DiagnosticsStorageAccountConnectionString).CreateCloudTableClient();
            foreach (CloudTable table in tableClient.ListTables(config.TablePrefix).OrderByDescending(t => t.Name))
            {
                rows.AddRange(table.ExecuteQuery(new TableQuery<DynamicTableEntity>().Where(filter)));

                // This table began before the look-up time: the older ones hold nothing newer.
                if (string.CompareOrdinal(table.Name, config.TablePrefix + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture)) <= 0)
                {
                    break;
                }
            }

            var metrics = rows.GroupBy(row => row.Properties["Host"].StringValue)
                              .ToDictionary(node => node.Key, node => node.Average(row => Convert.ToDouble(row.Properties["Average"].PropertyAsObject)));

            logger.LogInformation($"CPU over the last {config.LookupTimeInMin} min: " +
                                  string.Join(", ", metrics.Select(m => $"{m.Key} {m.Value:0.#}%")));
            return metrics;
        }

        // Busy: the nodes' average CPU is above the up threshold.
        public bool ShouldScaleUp(Dictionary<string, double> metrics)
        {
            return metrics.Count > 0 && metrics.Values.Average() > config.CPUUpScaleThresholdInPercent;
        }

        // The idle nodes (CPU below the down threshold), idlest first, as many as leave the minimum number of nodes.
        public List<string> GetInstancesToKill(Dictionary<string, double> metrics)
        {
            return metrics.Where(m => m.Value < config.CPUDownScaleThresholdInPercent)
                          .OrderBy(m => m.Value)
                          .Take(metrics.Count - config.MinNumNodes)
                          .Select(m => m.Key)
                          .ToList();
        }

        // Starts the first deallocated VM; its host name, or null when none is deallocated.
        public static async Task<string> StartInstanceAsync(List<IVirtualMachineScaleSetVM> vms)
        {
            var vm = vms.FirstOrDefault(v => v.PowerState == PowerState.Deallocated);
            if (vm == null)
            {
                return null;
            }

            await vm.StartAsync().ConfigureAwait(false);
            return vm.ComputerName;
        }

        // Deallocates the given nodes that run and have no calls, in the order given. Each is drained first
        // (takes no new calls) and asked for its calls; one with calls goes back to active. Never leaves fewer
        // running VMs than the minimum (the metrics may still count a node deallocated a moment ago).
        public async Task<List<string>> DeallocateInstancesAsync(List<IVirtualMachineScaleSetVM> vms, List<string> instances, ConnectorAPIClient connectorAPIClient)
        {
            var deallocated = new List<string>();
            int running = vms.Count(v => v.PowerState == PowerState.Running);

            foreach (var vm in vms.Where(v => instances.Contains(v.ComputerName) && v.PowerState == PowerState.Running).OrderBy(v => instances.IndexOf(v.ComputerName)))
            {
                if (running <= config.MinNumNodes)
                {
                    break;
                }

                if (!await connectorAPIClient.ChangeNodeStatusAsync(vm.ComputerName, "WaitingForTermination").ConfigureAwait(false))
                {
                    continue;
                }

                int? calls = await connectorAPIClient.GetNumberOfCallsAsync(vm.ComputerName).ConfigureAwait(false);
                if (calls != 0)
                {
                    logger.LogInformation($"Instance {vm.ComputerName} has {calls?.ToString() ?? "unknown"} calls, it stays");
                    await connectorAPIClient.ChangeNodeStatusAsync(vm.ComputerName, "Active").ConfigureAwait(false);
                    continue;
                }

                await connectorAPIClient.ChangeNodeStatusAsync(vm.ComputerName, "Terminating").ConfigureAwait(false);
                await vm.DeallocateAsync().ConfigureAwait(false);
                deallocated.Add(vm.ComputerName);
                running--;
            }

            return deallocated;
        }
    }
}

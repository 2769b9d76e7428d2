using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.WebJobs.Extensions.Timers;
using Microsoft.Extensions.Logging;
using NCrontab;
using Quabelix.TeamsConnectorAutoScale;
using Stubs.GatewayHealth;
using Stubs.ManagedIdentity;
using Stubs.ResourceManager;
using Xunit;

namespace Quabelix.Tests
{
    // The AutoScale function (032) on its timer tick, as the Functions host calls it, against the
    // Resource Manager, managed identity and gateway health stand-ins and metrics in azurite.
    public class AutoScaleTests
    {
        private const string ScaleSetId = "/subscriptions/00000000-0000-0000-0000-000000000001/resourceGroups/gateway/providers/Microsoft.Compute/virtualMachineScaleSets/gw";
        private const string Storage = "UseDevelopmentStorage=true";

        // Each VM: r (running) or d (deallocated), then the CPU % its metrics show (none: no rows), then
        // the calls its node answers (none: the node does not answer). Expected: the power state, and
        // the node status where the tick asked the node. Thresholds 20/80 %, at least 1 node.
        [Theory]
        [InlineData("r:90 r:85 d", "r r r")]                     // busy: starts the deallocated VM
        [InlineData("r:5:0 r:3:2 r:50:0", "d:Terminating r:Active r:Active")] // idle: the two idlest are asked, the one without calls goes
        [InlineData("r:50:0 r:50:0 d", "r:Active r:Active d")]   // nothing to do
        public void TickStartsOrDeallocatesScaleSetVms(string vms, string expected)
        {
            AssertTick(vms, expected);
        }

        [Theory]
        [InlineData("r:90 r:95 r:85", "r r r")]           // busy, but no VM left to start
        [InlineData("r:5 r:50:0 d", "r r:Active d")]       // the idle node does not answer: it stays
        [InlineData("r:5:0 r:3:0 d:15", "r:Active d:Terminating d")] // metrics still count a deallocated node: the idlest goes, the minimum holds
        public void TickKeepsVmsItCannotChangeSafely(string vms, string expected)
        {
            AssertTick(vms, expected);
        }

        [Theory]
        [InlineData("81 90", true)]
        [InlineData("95 30", false)]    // one busy node, the average is not
        [InlineData("80 80", false)]
        [InlineData("", false)]
        public void ScalesUpWhenTheAverageCpuIsAboveTheUpThreshold(string cpu, bool expected)
        {
            Assert.Equal(expected, Manager(minNodes: 1).ShouldScaleUp(Metrics(cpu)));
        }

        [Theory]
        [InlineData("10 5 50", 1, "n1 n0")]  // idlest first
        [InlineData("10 5 50", 2, "n1")]     // no fewer nodes than the minimum
        [InlineData("10 5", 2, "")]
        [InlineData("20 50", 1, "")]         // at the threshold is not idle
        public void KillsIdleNodesDownToTheMinimum(string cpu, int minNodes, string expected)
        {
            Assert.Equal(Split(expected), Manager(minNodes).GetInstancesToKill(Metrics(cpu)));
        }

        [Fact]
        public void MetricsAreEachNodesAverageCpuInTheLookUpWindowFromTheTablesThatCoverIt()
        {
            string prefix = Prefix();
            DateTime now = DateTime.UtcNow, from = now.AddMinutes(-10);
            // The window starts in the table of `from`'s day; a newer table (named after a later day) follows.
            WriteMetric(prefix + Day(from.AddDays(1)), "n0", now.AddMinutes(-1), 40);
            WriteMetric(prefix + Day(from), "n0", now.AddMinutes(-2), 20);
            WriteMetric(prefix + Day(from), "n1", now.AddMinutes(-3), 70);
            WriteMetric(prefix + Day(from), "n1", now.AddMinutes(-30), 0);   // before the window
            WriteMetric(prefix + Day(from), "n1", now.AddMinutes(-1), 0, @"\Memory\Available Bytes");
            WriteMetric(prefix + Day(from.AddDays(-10)), "n2", now.AddMinutes(-1), 60); // an older table is not read

            var metrics = Manager(1, prefix).GetMetricsFromTable();

            Assert.Equal(new Dictionary<string, double> { ["n0"] = 30, ["n1"] = 70 }, metrics);
        }

        private static void AssertTick(string vms, string expected)
        {
            var spec = Split(vms).Select(vm => vm.Split(':')).ToList();
            var names = spec.Select((_, i) => $"gw{i:000000}").ToList();
            string prefix = Prefix();
            using (var identity = new ManagedIdentityEndpoint(0, "msi-secret"))
            using (var arm = new ResourceManager(0, ScaleSetId, "westeurope",
                       spec.Select((vm, i) => new ScaleSetVm { ComputerName = names[i], PowerState = vm[0] == "r" ? "running" : "deallocated" })))
            using (var nodes = new GatewayHealthNodes(0))
            {
                for (int i = 0; i < spec.Count; i++)
                {
                    if (spec[i].Length > 1)
                    {
                        WriteMetric(prefix + Day(DateTime.UtcNow), names[i], DateTime.UtcNow.AddMinutes(-2), double.Parse(spec[i][1], CultureInfo.InvariantCulture));
                    }

                    if (spec[i].Length > 2)
                    {
                        nodes.Nodes[names[i]] = new GatewayNode { NumberOfCalls = int.Parse(spec[i][2]) };
                    }
                }

                var settings = new Dictionary<string, string>
                {
                    ["ScaleSetId"] = ScaleSetId, ["LookupTimeInMin"] = "10", ["CPUDownScaleThresholdInPercent"] = "20",
                    ["CPUUpScaleThresholdInPercent"] = "80", ["MinNumNodes"] = "1", ["TablePrefix"] = prefix,
                    ["DiagnosticsStorageAccountConnectionString"] = Storage, ["AzureSubscription"] = "00000000-0000-0000-0000-000000000001",
                    ["AzureTenant"] = "00000000-0000-0000-0000-000000000002", ["FUNCTION_APP_CLIENT_ID"] = "00000000-0000-0000-0000-000000000003",
                    ["TOKEN_AUDIENCE"] = "api://teams-connector", ["MSI_ENDPOINT"] = identity.Endpoint, ["MSI_SECRET"] = "msi-secret",
                    ["AzureResourceManagerEndpoint"] = arm.Endpoint, ["ConnectorAPIUrl"] = nodes.UrlFormat,
                };
                foreach (var setting in settings)
                {
                    Environment.SetEnvironmentVariable(setting.Key, setting.Value);
                }

                var log = new ListLogger();
                var timer = new TimerInfo(new CronSchedule(CrontabSchedule.Parse("0 */5 * * * *", new CrontabSchedule.ParseOptions { IncludingSeconds = true })), new ScheduleStatus());
                var context = new Microsoft.Azure.WebJobs.ExecutionContext { FunctionName = "QuabelixTeamsConnectorScalingFuncTimer", InvocationId = Guid.NewGuid() };

                TimerForScale.Run(timer, log, context);

                Assert.True(log.Done.Wait(TimeSpan.FromSeconds(60)), string.Join("\n", log.Messages));
                var actual = names.Select((name, i) => (arm.Vms[i].PowerState == "running" ? "r" : "d") +
                                                       (nodes.Nodes.TryGetValue(name, out var node) ? ":" + node.NodeStatus : ""));
                Assert.Equal(expected, string.Join(" ", actual));
            }
        }

        private static ScaleSetManager Manager(int minNodes, string prefix = "unused")
        {
            var config = new TeamsConnectorAutoScaleConfig(ScaleSetId, "10", "20", "80", minNodes.ToString(), prefix, Storage);
            return new ScaleSetManager(config, null, null, new ListLogger());
        }

        private static Dictionary<string, double> Metrics(string cpu)
        {
            return Split(cpu).Select((value, i) => (value, i)).ToDictionary(m => $"n{m.i}", m => double.Parse(m.value, CultureInfo.InvariantCulture));
        }

        // A diagnostics metrics row, as the VMs' diagnostics extension writes them.
        private static void WriteMetric(string tableName, string host, DateTime time, double average, string counter = ScaleSetManager.CpuCounterName)
        {
            var table = CloudStorageAccount.Parse(Storage).CreateCloudTableClient().GetTableReference(tableName);
            table.CreateIfNotExists();
            var row = new DynamicTableEntity(ScaleSetId.Replace("/", ":002F"), $"{DateTime.MaxValue.Ticks - time.Ticks:D19}__{Guid.NewGuid():N}");
            row.Properties["TIMESTAMP"] = new EntityProperty(time);
            row.Properties["CounterName"] = new EntityProperty(counter);
            row.Properties["Average"] = new EntityProperty(average);
            row.Properties["Host"] = new EntityProperty(host);
            table.Execute(TableOperation.Insert(row));
        }

        private static string Prefix() => "T" + Guid.NewGuid().ToString("N").Substring(0, 8) + "WADMetricsPT1MP10DV2S";

        private static string Day(DateTime time) => time.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        private static List<string> Split(string text) => text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        private sealed class ListLogger : Microsoft.Extensions.Logging.ILogger
        {
            public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

            // Set when the tick ends: its last message starts with "Done" or says it can't connect.
            public ManualResetEventSlim Done { get; } = new ManualResetEventSlim();

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                string message = formatter(state, exception);
                Messages.Enqueue(message);
                if (message.StartsWith("Done") || message == "Can't connect to Azure management")
                {
                    Done.Set();
                }
            }

            public bool IsEnabled(LogLevel logLevel) => true;

            public IDisposable BeginScope<TState>(TState state) => null;
        }
    }
}

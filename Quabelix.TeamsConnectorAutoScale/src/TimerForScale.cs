/*
 * Every five minutes, at second 0 per the six-field cron, this builds the config from app settings
 * and connects to Azure management with the function's user-assigned identity. It lists the scale
 * set's VMs and reads CPU metrics from the diagnostics tables. It then either starts one
 * deallocated VM when the average CPU is above the up threshold, or drains and deallocates idle
 * nodes. A failure to connect or to find the scale set is logged and ends the run without scaling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Azure.WebJobs;
using Microsoft.Azure.Management.Compute.Fluent;

namespace Quabelix.TeamsConnectorAutoScale
{
    public static class TimerForScale
    {
        [FunctionName("QuabelixTeamsConnectorScalingFuncTimer")]

        public static async Task Run([TimerTrigger("0 */5 * * * *")]TimerInfo quabelixTeamsConnectorScalingFuncTimer, ILogger log,
            ExecutionContext context)
        {
            // When FromName gives null for the AzureEnvironment setting, the global cloud is used
            // instead.
            var azureEnvironment = AzureEnvironment.FromName(Environment.GetEnvironmentVariable("AzureEnvironment")) ?? AzureEnvironment.FromName("AzureGlobalCloud");
            var resourceManagerEndpoint = Environment.GetEnvironmentVariable("AzureResourceManagerEndpoint");
            // With AzureResourceManagerEndpoint set, a copy of the chosen environment is made with
            // only the Resource Manager endpoint replaced, and every other endpoint is carried
            // over.
            if (!string.IsNullOrEmpty(resourceManagerEndpoint))
                azureEnvironment = new AzureEnvironment { Name = azureEnvironment.Name, AuthenticationEndpoint = azureEnvironment.AuthenticationEndpoint, ResourceManagerEndpoint = resourceManagerEndpoint, GraphEndpoint = azureEnvironment.GraphEndpoint, ManagementEndpoint = azureEnvironment.ManagementEndpoint, StorageEndpointSuffix = azureEnvironment.StorageEndpointSuffix, KeyVaultSuffix = azureEnvironment.KeyVaultSuffix };
            // The constructor's parsing throws on a missing or malformed numeric setting, which
            // ends the run before any Azure call.
            TeamsConnectorAutoScaleConfig config = new TeamsConnectorAutoScaleConfig(
                Environment.GetEnvironmentVariable("ScaleSetId"),
                Environment.GetEnvironmentVariable("LookupTimeInMin"),
                Environment.GetEnvironmentVariable("CPUDownScaleThresholdInPercent"),
                Environment.GetEnvironmentVariable("CPUUpScaleThresholdInPercent"),
                Environment.GetEnvironmentVariable("MinNumNodes"),
                Environment.GetEnvironmentVariable("TablePrefix"),
                Environment.GetEnvironmentVariable("DiagnosticsStorageAccountConnectionString"));

            log.LogInformation($"Timer trigger function started a request and will try to adjust scaleset. " + config.ScaleSetId);

            // AzureAuth gives null only when authentication throws ArgumentNullException; other
            // exceptions propagate out of Run.
            IAzure azure = AzureAuth(log, context, azureEnvironment);

            if (azure == null)
            {
                log.LogError("Can't connect to Azure management");
                return;
            }

            IVirtualMachineScaleSet virtualMachineScaleSet;

            try
            {
                // Errors from the lookup are logged in full and end this run; a null result is
                // handled separately below.
                virtualMachineScaleSet = azure.VirtualMachineScaleSets.GetById(config.ScaleSetId);
            }
            catch (Exception e)
            {
                log.LogError(e.ToString());

                log.LogError("Can't connect to Azure management");
                return;
            }

            if (virtualMachineScaleSet == null)
            {
                log.LogError("Can't find scale set " + config.ScaleSetId);
                return;
            }

            // The VM list is taken once, so both branches decide from power states as of this
            // moment.
            var vms = virtualMachineScaleSet.VirtualMachines.List().ToList();

            // TOKEN_AUDIENCE is the resource each node API token is requested for.
            // FUNCTION_APP_CLIENT_ID selects the same user-assigned identity that GetCredentials
            // uses.
            var connectorAPIClient = new ConnectorAPIClient(Environment.GetEnvironmentVariable("TOKEN_AUDIENCE"),
                                                            Environment.GetEnvironmentVariable("FUNCTION_APP_CLIENT_ID"),
                                                            log,
                                                            new ConnectorAPIAuthImpl());

            ScaleSetManager scaleSetManager = new ScaleSetManager(config, GetCredentials(context, azureEnvironment), azureEnvironment, log);

            var metrics = scaleSetManager.GetMetricsFromTable();

            // Scale-up and scale-down never both happen in one run. For example, nodes at 80% and
            // 60% average 70, which is above an up threshold of 65, so one VM starts. With no
            // metrics, neither scale-up nor any deallocation happens.
            if (scaleSetManager.ShouldScaleUp(metrics))
            {
                string startedInstance = await ScaleSetManager.StartInstanceAsync(vms).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(startedInstance))
                {
                    log.LogInformation($"Done, started instance {startedInstance}");
                }
                else
                {
                    log.LogInformation($"Done, couldn't start an instance, no instances available");
                }
            }
            else
            {
                // Candidates come from the metrics, idlest first, and DeallocateInstancesAsync
                // rechecks power state and calls, so the logged list can be shorter. Example: with
                // MinNumNodes 2, nodes at 5, 10 and 50%, and a down threshold of 20, only the 5%
                // node is taken (Take 1), and it is deallocated only if it reports 0 calls.
                var deallocatedInstances = await scaleSetManager.DeallocateInstancesAsync(vms, scaleSetManager.GetInstancesToKill(metrics), connectorAPIClient).ConfigureAwait(false);

                string message = $"Done, number of dealocated instances {deallocatedInstances.Count}: {string.Join(", ", deallocatedInstances.ToArray())}";

                log.LogInformation(message);
            }
        }

        private static AzureCredentials GetCredentials(Microsoft.Azure.WebJobs.ExecutionContext context, AzureEnvironment azureEnvironment)
        {
            return SdkContext.AzureCredentialsFactory.FromUserAssigedManagedServiceIdentity(Environment.GetEnvironmentVariable("FUNCTION_APP_CLIENT_ID"), MSIResourceType.AppService, azureEnvironment, Environment.GetEnvironmentVariable("AzureTenant"));
        }

        /// <summary>
        /// Returns null after logging when building the management client throws
        /// ArgumentNullException, and Run treats that as a failed connection.
        /// </summary>
        private static IAzure AzureAuth(ILogger logger, Microsoft.Azure.WebJobs.ExecutionContext context, AzureEnvironment azureEnvironment)
        {
            IAzure azure = null;
            try
            {
                azure = Azure.Configure()
                    .WithLogLevel(HttpLoggingDelegatingHandler.Level.Basic)
                    .Authenticate(GetCredentials(context, azureEnvironment))
                    .WithSubscription(Environment.GetEnvironmentVariable("AzureSubscription"));
            }
            catch (ArgumentNullException e)
            {
                logger.LogError(e.ToString());
            }

            return azure;
        }
    }
}

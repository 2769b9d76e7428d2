// Stand-in for Azure Resource Manager: the virtual machine scale set calls 032 makes through the
// management (Fluent) library. Loopback only. It holds one scale set, read from a JSON file
// ({"scaleSetId": "/subscriptions/../resourceGroups/../providers/Microsoft.Compute/virtualMachineScaleSets/NAME",
//   "location": "..", "vms": [{"computerName": "..", "powerState": "running|deallocated|stopped"}, ..]})
// or given by the caller; instance ids are the VMs' positions. Requests need a bearer token.
//   GET  {scaleSetId}                                      the scale set
//   GET  {scaleSetId}/virtualMachines[?$expand=instanceView] its VMs
//   GET  {scaleSetId}/virtualMachines/{id}[/instanceView]   one VM, its instance view (power state)
//   POST {scaleSetId}/virtualMachines/{id}/start|deallocate|powerOff   change its power state
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Stubs.ResourceManager
{
    public sealed class ScaleSetVm
    {
        public string ComputerName { get; set; }
        public string PowerState { get; set; }
    }

    public sealed class ResourceManager : IDisposable
    {
        private readonly LoopbackHttpServer server;
        private readonly string scaleSetId;
        private readonly string location;

        public ResourceManager(int port, string scaleSetId, string location, IEnumerable<ScaleSetVm> vms)
        {
            this.scaleSetId = scaleSetId.TrimEnd('/');
            this.location = location;
            Vms = vms.ToList();
            server = new LoopbackHttpServer(OnRequest, port);
            Endpoint = server.BaseUri.ToString();
        }

        // What the function's AzureResourceManagerEndpoint is set to.
        public string Endpoint { get; }

        public List<ScaleSetVm> Vms { get; }

        public void Dispose() => server.Dispose();

        private string Name => scaleSetId.Substring(scaleSetId.LastIndexOf('/') + 1);

        private StubResponse OnRequest(StubRequest request)
        {
            Console.WriteLine($"{request.Method} {request.Path}");
            int status;
            JObject answer;
            lock (Vms)
            {
                (status, answer) = Answer(request);
            }

            return answer == null ? StubResponse.Text(status, "") : StubResponse.Json(status, answer);
        }

        private (int, JObject) Answer(StubRequest request)
        {
            var authorization = request.Header("Authorization") ?? "";
            // Any non-empty bearer value passes here, whereas Azure Resource Manager validates the
            // token and answers 401 to one it does not accept.
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Length <= "Bearer ".Length)
            {
                return (401, Error("AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing."));
            }

            // The api-version query parameter is ignored in this stub, whereas Resource Manager
            // rejects requests that lack it.
            string path = request.Path.TrimEnd('/');
            if (!path.StartsWith(scaleSetId, StringComparison.OrdinalIgnoreCase))
            {
                return (404, Error("ResourceNotFound", $"The resource '{path}' was not found."));
            }

            string[] rest = path.Substring(scaleSetId.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            bool get = request.Method == "GET";
            if (rest.Length == 0 && get)
            {
                return (200, ScaleSet());
            }

            if (rest.Length == 0 || !rest[0].Equals("virtualMachines", StringComparison.OrdinalIgnoreCase))
            {
                return (404, Error("NotFound", $"No route for {request.Method} {path}."));
            }

            if (rest.Length == 1 && get)
            {
                bool expand = (request.QueryValue("$expand") ?? "").Equals("instanceView", StringComparison.OrdinalIgnoreCase);
                return (200, new JObject { ["value"] = new JArray(Vms.Select((vm, i) => Vm(i, expand))) });
            }

            if (!int.TryParse(rest[1], out int id) || id < 0 || id >= Vms.Count)
            {
                return (404, Error("NotFound", $"The scale set has no VM with instance id '{rest[1]}'."));
            }

            string action = rest.Length > 2 ? rest[2].ToLowerInvariant() : null;
            if (get && action == null)
            {
                return (200, Vm(id, false));
            }

            if (get && action == "instanceview" && rest.Length == 3)
            {
                return (200, InstanceView(Vms[id]));
            }

            // The power state changes at once and the answer is 200 with an empty body, whereas
            // Resource Manager runs start, deallocate and powerOff as long-running operations
            // whose state changes later.
            if (request.Method == "POST" && rest.Length == 3)
            {
                switch (action)
                {
                    case "start": Vms[id].PowerState = "running"; return (200, null);
                    case "deallocate": Vms[id].PowerState = "deallocated"; return (200, null);
                    case "poweroff": Vms[id].PowerState = "stopped"; return (200, null);
                }
            }

            return (404, Error("NotFound", $"No route for {request.Method} {path}."));
        }

        private JObject ScaleSet()
        {
            return new JObject
            {
                ["id"] = scaleSetId,
                ["name"] = Name,
                ["type"] = "Microsoft.Compute/virtualMachineScaleSets",
                ["location"] = location,
                ["sku"] = new JObject { ["name"] = "Standard_D4s_v3", ["tier"] = "Standard", ["capacity"] = Vms.Count },
                ["properties"] = new JObject
                {
                    ["upgradePolicy"] = new JObject { ["mode"] = "Manual" },
                    ["virtualMachineProfile"] = new JObject
                    {
                        ["osProfile"] = new JObject { ["computerNamePrefix"] = Name, ["adminUsername"] = "gateway", ["windowsConfiguration"] = new JObject() },
                        ["storageProfile"] = new JObject(),
                        ["networkProfile"] = new JObject { ["networkInterfaceConfigurations"] = new JArray() },
                        ["extensionProfile"] = new JObject { ["extensions"] = new JArray() },
                    },
                    ["provisioningState"] = "Succeeded",
                },
            };
        }

        private JObject Vm(int id, bool withInstanceView)
        {
            var properties = new JObject
            {
                ["latestModelApplied"] = true,
                ["provisioningState"] = "Succeeded",
                ["osProfile"] = new JObject { ["computerName"] = Vms[id].ComputerName },
            };
            if (withInstanceView)
            {
                properties["instanceView"] = InstanceView(Vms[id]);
            }

            return new JObject
            {
                ["id"] = $"{scaleSetId}/virtualMachines/{id}",
                ["name"] = $"{Name}_{id}",
                ["instanceId"] = id.ToString(),
                ["type"] = "Microsoft.Compute/virtualMachineScaleSets/virtualMachines",
                ["location"] = location,
                ["properties"] = properties,
            };
        }

        private static JObject InstanceView(ScaleSetVm vm)
        {
            return new JObject
            {
                ["computerName"] = vm.ComputerName,
                ["statuses"] = new JArray(
                    new JObject { ["code"] = "ProvisioningState/succeeded", ["level"] = "Info", ["displayStatus"] = "Provisioning succeeded" },
                    new JObject { ["code"] = "PowerState/" + vm.PowerState, ["level"] = "Info", ["displayStatus"] = "VM " + vm.PowerState }),
            };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        }

        public static void Main(string[] args)
        {
            // ResourceManager.exe scaleset.json [port]
            var data = JObject.Parse(File.ReadAllText(args[0]));
            var vms = data["vms"].Select(vm => new ScaleSetVm { ComputerName = (string)vm["computerName"], PowerState = (string)vm["powerState"] });
            using (var resourceManager = new ResourceManager(args.Length > 1 ? int.Parse(args[1]) : 18082, (string)data["scaleSetId"], (string)data["location"], vms))
            {
                Console.WriteLine($"AzureResourceManagerEndpoint={resourceManager.Endpoint}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}

// Stand-in for connector nodes' health API, the gateway's /health routes (029 HealthProbe) that 032
// asks before it deallocates a node; several nodes on one loopback port, one path per node (its host
// name), so the function's ConnectorAPIUrl is http://127.0.0.1:PORT/{0}/health. Like the gateway:
//   GET /{node}/health/properties  {"node_status": "Active|WaitingForTermination|Terminating", "number_of_calls": n}
//   PUT /{node}/health/status      {"status": "..."} (a name or its number) sets the node status
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Stubs.GatewayHealth
{
    public sealed class GatewayNode
    {
        public string NodeStatus { get; set; } = "Active";
        public int NumberOfCalls { get; set; }
    }

    public sealed class GatewayHealthNodes : IDisposable
    {
        private static readonly string[] statuses = { "Active", "WaitingForTermination", "Terminating" };
        private readonly LoopbackHttpServer server;

        public GatewayHealthNodes(int port)
        {
            server = new LoopbackHttpServer(OnRequest, port);
            UrlFormat = server.BaseUri + "{0}/health";
        }

        // What the function's ConnectorAPIUrl is set to.
        public string UrlFormat { get; }

        // The nodes by host name; a name not here is not answered (404).
        public ConcurrentDictionary<string, GatewayNode> Nodes { get; } = new ConcurrentDictionary<string, GatewayNode>(StringComparer.OrdinalIgnoreCase);

        public void Dispose() => server.Dispose();

        private StubResponse OnRequest(StubRequest request)
        {
            Console.WriteLine($"{request.Method} {request.Path}");
            string[] path = request.Path.Trim('/').Split('/');
            if (path.Length == 3 && path[1] == "health" && Nodes.TryGetValue(path[0], out var node))
            {
                if (request.Method == "GET" && path[2] == "properties")
                {
                    return StubResponse.Json(200, new JObject { ["node_status"] = node.NodeStatus, ["number_of_calls"] = node.NumberOfCalls });
                }

                if (request.Method == "PUT" && path[2] == "status")
                {
                    var value = JObject.Parse(request.BodyText).GetValue("status", StringComparison.OrdinalIgnoreCase);
                    string newStatus = value?.Type == JTokenType.Integer ? statuses[(int)value] : Array.Find(statuses, s => s.Equals((string)value, StringComparison.OrdinalIgnoreCase));
                    node.NodeStatus = newStatus ?? node.NodeStatus;
                    return StubResponse.Text(newStatus == null ? 400 : 200, "");
                }
            }

            return StubResponse.Text(404, "");
        }

        public static void Main(string[] args)
        {
            // GatewayHealth.exe port node[=calls] ...
            using (var nodes = new GatewayHealthNodes(int.Parse(args[0])))
            {
                for (int i = 1; i < args.Length; i++)
                {
                    var parts = args[i].Split('=');
                    nodes.Nodes[parts[0]] = new GatewayNode { NumberOfCalls = parts.Length > 1 ? int.Parse(parts[1]) : 0 };
                }

                Console.WriteLine($"ConnectorAPIUrl={nodes.UrlFormat}");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}

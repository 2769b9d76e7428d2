// Stand-in for connector nodes' health API, the gateway's /health routes (029 HealthProbe) that 032
// asks before it deallocates a node; several nodes on one loopback port, one path per node (its host
// name), so the function's ConnectorAPIUrl is http://127.0.0.1:PORT/{0}/health. Like the gateway:
//   GET /{node}/health/properties  {"node_status": "Active|WaitingForTermination|Terminating", "number_of_calls": n}
//   PUT /{node}/health/status      {"status": "..."} (a name or its number) sets the node status
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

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
        private readonly HttpListener listener = new HttpListener();

        public GatewayHealthNodes(int port)
        {
            UrlFormat = $"http://127.0.0.1:{port}/{{0}}/health";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        // What the function's ConnectorAPIUrl is set to.
        public string UrlFormat { get; }

        // The nodes by host name; a name not here is not answered (404).
        public ConcurrentDictionary<string, GatewayNode> Nodes { get; } = new ConcurrentDictionary<string, GatewayNode>(StringComparer.OrdinalIgnoreCase);

        public void Dispose() => listener.Close();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return;
            }

            var request = context.Request;
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}");
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            int status = 404;
            string answer = "";
            if (path.Length == 3 && path[1] == "health" && Nodes.TryGetValue(path[0], out var node))
            {
                if (request.HttpMethod == "GET" && path[2] == "properties")
                {
                    status = 200;
                    answer = new JObject { ["node_status"] = node.NodeStatus, ["number_of_calls"] = node.NumberOfCalls }.ToString();
                }
                else if (request.HttpMethod == "PUT" && path[2] == "status")
                {
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        var value = JObject.Parse(reader.ReadToEnd()).GetValue("status", StringComparison.OrdinalIgnoreCase);
                        string newStatus = value?.Type == JTokenType.Integer ? statuses[(int)value] : Array.Find(statuses, s => s.Equals((string)value, StringComparison.OrdinalIgnoreCase));
                        status = newStatus == null ? 400 : 200;
                        node.NodeStatus = newStatus ?? node.NodeStatus;
                    }
                }
            }

            var body = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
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

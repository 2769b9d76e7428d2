// Stand-in for the incident-report (ACR) endpoint: accepts POSTs of one BSON document tagged with
// the X-Acr-Tag-Product header, and records each as <n>.json (product, received time, report) in
// its record directory. Anything else is refused with 400/405.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;

namespace Quabelix.Stubs.IncidentReport
{
    public sealed class IncidentReportServer : IDisposable
    {
        private readonly string recordDirectory;
        private readonly LoopbackHttpServer server;
        private int received;

        public IncidentReportServer(string recordDirectory, int port = 0)
        {
            this.recordDirectory = recordDirectory;
            Directory.CreateDirectory(recordDirectory);
            server = new LoopbackHttpServer(Handle, port);
        }

        public Uri BaseUri => server.BaseUri;

        public void Dispose() => server.Dispose();

        private StubResponse Handle(StubRequest request)
        {
            if (request.Method != "POST")
            {
                return StubResponse.Text(405, "POST only");
            }

            string product = request.Header("X-Acr-Tag-Product");
            if (string.IsNullOrEmpty(product))
            {
                return StubResponse.Text(400, "X-Acr-Tag-Product header missing");
            }

            JObject report;
            try
            {
                using (var reader = new BsonDataReader(new MemoryStream(request.Body)))
                {
                    report = JObject.Load(reader);
                }
            }
            catch (JsonException e)
            {
                return StubResponse.Text(400, "Body is not a BSON document: " + e.Message);
            }

            int id = Interlocked.Increment(ref received);
            var record = new JObject { ["product"] = product, ["received"] = DateTime.UtcNow.ToString("o"), ["report"] = report };
            File.WriteAllText(Path.Combine(recordDirectory, id + ".json"), record.ToString());
            return StubResponse.Json(200, new JObject { ["id"] = id });
        }
    }
}

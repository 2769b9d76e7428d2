/*
 * Exercises the crash reporter from outside. It covers the reporter service, run in its own
 * application domain, uploading crash files to azurite and pruning old logs; the incident uploader
 * posting an exception file to the incident-report stub; and the reporter writing exception files
 * for minidumps. It also covers when a file is deleted after upload and how incident posts are
 * retried. Every test works in a fresh temp root that Dispose deletes. Minidump builds small dump
 * files in memory so the parser sees known modules and stack values, while ScriptedHandler and
 * RecordingDelayer replace the network and the waits between retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Newtonsoft.Json.Linq;
using Quabelix.CrashReport;
using Quabelix.CrashReporter;
using Quabelix.Logging;
using Quabelix.MinidumpParser;
using Quabelix.Stubs.IncidentReport;
using Xunit;

namespace Quabelix.Tests
{
    // Jobs 13-15: the crash reporter (008) and what it runs (007, 016), against azurite on 127.0.0.1
    // and the incident-report stand-in.
    public class CrashReporterTests : IDisposable
    {
        private const string Azurite = "UseDevelopmentStorage=true";
        /// <summary>
        /// Each test instance gets its own root under the temp path.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));

        public CrashReporterTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ServiceUploadsCrashFilesDeletesThemAndKeepsTheNewest100()
        {
            string crashDir = Path.Combine(root, "Crash");
            Directory.CreateDirectory(crashDir);
            string container = "crashes-" + Guid.NewGuid().ToString("N");
            // 101 logs dated from 200 to 100 days back, one day apart, so old000 is the oldest and
            // old100 the newest.
            for (int i = 0; i < 101; i++)
            {
                string old = Path.Combine(crashDir, $"old{i:D3}.log");
                File.WriteAllText(old, "x");
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-200 + i));
            }

            File.WriteAllText(Path.Combine(crashDir, "managed.exception"), "{\"ExceptionToString\":\"System.Exception: boom\"}");
            // 5000 bytes of counting values, so the unzipped size can be checked.
            File.WriteAllBytes(Path.Combine(crashDir, "native.dmp"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());

            // The service reads its settings from this file: the azurite connection and container,
            // the crash directory, and incident reporting turned off so only blob uploads happen.
            string config = Path.Combine(root, "CrashReporter.exe.config");
            File.WriteAllText(config, $@"<configuration>
  <configSections>
    <section name=""azureConfig"" type=""System.Configuration.NameValueSectionHandler"" />
    <section name=""appConfig"" type=""System.Configuration.NameValueSectionHandler"" />
    <section name=""incidentReporting"" type=""System.Configuration.NameValueSectionHandler"" />
  </configSections>
  <azureConfig><add key=""storageConnectionString"" value=""{Azurite}"" /><add key=""storageContainer"" value=""{container}"" /></azureConfig>
  <appConfig><add key=""CrashDir"" value=""{crashDir}"" /></appConfig>
  <incidentReporting><add key=""incidentReportingEnabled"" value=""false"" /></incidentReporting>
</configuration>");
            // A separate domain lets the service read this config file; ApplicationBase is the
            // test's own directory so the same assemblies load there.
            AppDomain domain = AppDomain.CreateDomain("CrashReporter", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            // ServiceInDomain derives from MarshalByRefObject, so this returns a proxy and Start
            // and Stop run inside the new domain.
            var service = (ServiceInDomain)domain.CreateInstanceAndUnwrap(typeof(ServiceInDomain).Assembly.FullName, typeof(ServiceInDomain).FullName);
            try
            {
                service.Start();
                // Written after Start, so the service has to pick up files that appear while it
                // runs, not only those present at start.
                File.WriteAllText(Path.Combine(crashDir, "later.exception"), "{\"ExceptionToString\":\"System.Exception: later\"}");

                // Waits up to 60 seconds until no .exception or .dmp file is left, meaning every
                // crash file was uploaded and deleted.
                Assert.True(WaitUntil(() => !Directory.GetFiles(crashDir).Any(f => f.EndsWith(".exception") || f.EndsWith(".dmp")), TimeSpan.FromSeconds(60)));
            }
            finally
            {
                // Stop and unload sit in finally so a failed wait does not leave the service
                // running.
                service.Stop();
                AppDomain.Unload(domain);
            }

            string[] logs = Directory.GetFiles(crashDir).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            // 98 logs remain, starting at old003, so old000 to old002 were removed and the newer
            // logs kept.
            Assert.Equal(98, logs.Length);
            Assert.Equal("old003.log", logs[0]);

            BlobContainerClient blobs = new BlobServiceClient(Azurite).GetBlobContainerClient(container);
            List<BlobItem> items = blobs.GetBlobs().ToList();
            Assert.Equal(3, items.Count);
            Assert.All(items, item => Assert.StartsWith(Environment.MachineName + "/", item.Name));
            // Blob names start with the machine name and a slash, then the file's base name and a
            // dash; exception files go up as block blobs, while the dump is zipped and written as
            // an append blob.
            Assert.Single(items, item => item.Name.Contains("/managed-") && item.Name.EndsWith(".exception") && item.Properties.BlobType == BlobType.Block);
            Assert.Single(items, item => item.Name.Contains("/later-") && item.Name.EndsWith(".exception"));
            BlobItem dump = Assert.Single(items, item => item.Name.Contains("/native-") && item.Name.EndsWith(".dmp.zip"));
            Assert.Equal(BlobType.Append, dump.Properties.BlobType);
            // The zip holds the original dump under its own name with all 5000 bytes.
            using (var zip = new ZipArchive(blobs.GetBlobClient(dump.Name).OpenRead()))
            using (var entry = new MemoryStream())
            {
                ZipArchiveEntry only = Assert.Single(zip.Entries);
                Assert.Equal("native.dmp", only.Name);
                only.Open().CopyTo(entry);
                Assert.Equal(5000, entry.Length);
            }
        }

        [Fact]
        public async Task ExceptionFileIsReportedAsBsonIncident()
        {
            string records = Path.Combine(root, "incidents");
            // version.json and bot.config in root supply the version, fqdn and local-ip that the
            // report carries in NonfreeKernelModules.
            File.WriteAllText(Path.Combine(root, "version.json"), "{\"version\":\"3.1.2\"}");
            File.WriteAllText(Path.Combine(root, "bot.config"), "<configuration><botConfig><serviceFqdn>gw.example.test</serviceFqdn><instancePublicIPAddress>127.0.0.1</instancePublicIPAddress></botConfig></configuration>");
            // An unmanaged exception with one stack frame and one stack reference is dumped to
            // c.exception, the file the uploader then sends.
            new FileSystemExceptionDumper(root, NullLogger.Instance).DumpException("crash", new UnhandledUnmanagedException("Exception with code 0xC0000005 was thrown.", new[] { "ntdll.dll+0x10" }, new[] { "0x10 C:\\ntdll.dll" }), Path.Combine(root, "c.exception"));
            var fileSystem = new FileSystem();

            using (var incidents = new IncidentReportServer(records))
            {
                // The uploader posts to /api/incidents on the stub, which leaves each received
                // record as a file under incidents.
                var uploader = new ACRUploader(NullLogger.Instance, new HttpClient(), new AsyncDelayer(), fileSystem.FileStream, fileSystem.File, new[] { ".exception" },
                    new Uri(incidents.BaseUri, "/api/incidents"), root, "version.json", "bot.config");

                Assert.True(await uploader.UploadAsync(Path.Combine(root, "c.exception")));
            }

            JObject record = JObject.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(records))));
            Assert.Equal("teams-connector", (string)record["product"]);
            JObject report = (JObject)record["report"];
            // The title is the exception type and message; a trailing carriage return is trimmed
            // before comparing.
            Assert.Equal("Quabelix.CrashReport.UnhandledUnmanagedException: Exception with code 0xC0000005 was thrown.", ((string)report["Title"]).TrimEnd('\r'));
            Assert.Contains("------ STACK REFERENCES -----", (string)report["Stacktrace"]);
            Assert.Contains("C:\\ntdll.dll", (string)report["Stacktrace"]);
            JObject modules = JObject.Parse((string)report["NonfreeKernelModules"]);
            Assert.Equal("3.1.2", (string)modules["version"]);
            Assert.Equal("gw.example.test", (string)modules["fqdn"]);
            Assert.Equal("127.0.0.1", (string)modules["local-ip"]);
            Assert.Equal("Microsoft Windows", (string)report["DistroRelease"]);
        }

        [Fact]
        public async Task UnmanagedMinidumpGetsExceptionFileBesideIt()
        {
            string dump = Path.Combine(root, "crash.dmp");
            // Exception at ntdll base + 0x1234; the stack holds 0x42, which lies in no module, and
            // ntdll base + 0x500.
            File.WriteAllBytes(dump, Minidump(0xC0000005, 0x7FF800001234, new[] { 0x42UL, 0x7FF800000500UL }));

            // The reporter writes crash.exception beside the dump and keeps the dump itself.
            await NewReporter().HandleAsync(dump);

            Assert.True(File.Exists(dump));
            JObject exception = JObject.Parse(File.ReadAllText(Path.Combine(root, "crash.exception")));
            Assert.Equal("Exception with code 0xC0000005 was thrown.", (string)exception["Exception"]["Message"]);
            Assert.Contains("ntdll.dll+0x1234", (string)exception["ExceptionToString"]);
            Assert.Contains("ntdll.dll+0x500", (string)exception["ExceptionToString"]);
            // StackReferences use the module's full path, while ExceptionToString uses the short
            // module name.
            Assert.Contains("C:\\Windows\\System32\\ntdll.dll+0x500", (string)exception["Exception"]["StackReferences"]);
        }

        [Theory]
        [InlineData(0x7FF900000040UL, false)] // the CLR is on the stack: a managed crash, the gateway wrote its own file
        [InlineData(0x42UL, true)] // no module on the stack at all
        public async Task OnlyDumpsWithoutTheClrOnTheStackGetAnExceptionFile(ulong stackValue, bool written)
        {
            string dump = Path.Combine(root, "crash.dmp");
            // Only the stack value differs between cases; the exception address stays inside ntdll
            // either way.
            File.WriteAllBytes(dump, Minidump(0xC0000409, 0x7FF800001234, new[] { stackValue }));

            await NewReporter().HandleAsync(dump);

            Assert.Equal(written, File.Exists(Path.Combine(root, "crash.exception")));
        }

        [Theory]
        [InlineData(".exception", "true,true", false)]
        [InlineData(".exception", "true,false", true)] // one uploader failed: the file stays for the next pass
        [InlineData(".txt", "true,true", true)] // no uploader takes it
        public async Task FileIsDeletedOnlyWhenEveryUploaderForItsExtensionSucceeds(string extension, string results, bool kept)
        {
            string file = Path.Combine(root, "f" + extension);
            File.WriteAllText(file, "{}");
            // NewReporter starts with no uploaders; each listed result adds one .exception
            // uploader that returns it.
            Reporter reporter = NewReporter();
            foreach (string result in results.Split(','))
            {
                reporter.Add(new FixedUploader(bool.Parse(result)));
            }

            // .txt matches no uploader, so none runs and the file is kept.
            await reporter.HandleAsync(file);

            Assert.Equal(kept, File.Exists(file));
        }

        [Theory]
        [InlineData("503:3,200", true, "3")]
        [InlineData("500,500,500,500,500", false, "10,10,10,10,10")] // no Retry-After header: 10 s, and a wait after the last try too
        [InlineData("304", false, "")] // other failures below 400 are not retried
        public async Task IncidentUploadRetriesFailuresFromTheServer(string responses, bool uploaded, string waits)
        {
            File.WriteAllText(Path.Combine(root, "version.json"), "{}");
            File.WriteAllText(Path.Combine(root, "bot.config"), "<configuration><botConfig /></configuration>");
            File.WriteAllText(Path.Combine(root, "c.exception"), "{\"ExceptionToString\":\"System.Exception: boom\"}");
            // Each request takes the next scripted status; a request past the end of the script
            // throws, so an extra try fails the test.
            var handler = new ScriptedHandler(responses.Split(','));
            // Waits are recorded rather than slept, and the last assertion checks their seconds.
            var delayer = new RecordingDelayer();
            var fileSystem = new FileSystem();
            // The URI is never contacted, because the scripted handler answers every request.
            var uploader = new ACRUploader(NullLogger.Instance, new HttpClient(handler), delayer, fileSystem.FileStream, fileSystem.File, new[] { ".exception" },
                new Uri("http://127.0.0.1:9/api/incidents"), root, "version.json", "bot.config");

            Assert.Equal(uploaded, await uploader.UploadAsync(Path.Combine(root, "c.exception")));
            // One request per scripted response: 503 with Retry-After 3 waits 3 s and the 200 then
            // succeeds; five 500s without the header wait 10 s each; 304 is neither retried nor
            // waited on.
            Assert.Equal(responses.Split(',').Length, handler.Requests);
            Assert.Equal(waits, string.Join(",", delayer.Seconds));
        }

        /// <summary>
        /// A reporter with the real file system, a dumper writing into root, and the real minidump
        /// parser.
        /// </summary>
        private Reporter NewReporter()
        {
            var fileSystem = new FileSystem();
            return new Reporter(NullLogger.Instance, fileSystem.FileStream, fileSystem.File, new FileSystemExceptionDumper(root, NullLogger.Instance), new MinidumpParserFactory());
        }

        /// <summary>
        /// Polls every 200 ms and returns false once the deadline has passed with the condition
        /// still false.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }

        // A minidump (MDMP) of a 64-bit process with ntdll.dll at 0x7FF800000000 and clr.dll at
        // 0x7FF900000000, whose thread 7 raised the exception; that thread's stack holds the values.
        private static byte[] Minidump(uint code, ulong exceptionAddress, ulong[] stack)
        {
            // Two modules, each 0x100000 bytes long from its base, so 0x7FF800001234 and
            // 0x7FF800000500 fall in ntdll and 0x7FF900000040 in clr.dll.
            var modules = new[] { (Path: "C:\\Windows\\System32\\ntdll.dll", Base: 0x7FF800000000UL), (Path: "C:\\Windows\\Microsoft.NET\\Framework64\\v4.0.30319\\clr.dll", Base: 0x7FF900000000UL) };
            // Offsets follow fixed sizes: a 32-byte header, three 12-byte directory entries, a
            // 4-byte count with two 108-byte module entries, a count with one 48-byte thread
            // entry, and a 168-byte exception block. So moduleList is 68, threadList 288,
            // exception 340 and stackRva 508.
            const uint directory = 32, moduleList = directory + 3 * 12, threadList = moduleList + 4 + 2 * 108, exception = threadList + 4 + 48, stackRva = exception + 168;
            // Module names follow the stack, for example at 516 when the stack holds one value.
            uint names = stackRva + (uint)stack.Length * 8;
            var memory = new MemoryStream();
            var w = new BinaryWriter(memory);
            // Header: signature, version, three directory entries at offset 32, then zero fields.
            w.Write(0x504D444Du); w.Write(0xA793u); w.Write(3u); w.Write(directory); w.Write(0u); w.Write(0u); w.Write(0UL);
            // Directory entries, each giving type, size and offset: module list, thread list and
            // exception, in that order.
            w.Write(4u); w.Write(4u + 2 * 108); w.Write(moduleList);
            w.Write(3u); w.Write(4u + 48); w.Write(threadList);
            w.Write(6u); w.Write(168u); w.Write(exception);
            w.Write(2u);
            foreach (var module in modules)
            {
                // Each module entry is base, size, two zero fields and its name offset, padded to
                // 108 bytes; the name offset then advances past a 4-byte length and the UTF-16
                // path.
                w.Write(module.Base); w.Write(0x100000u); w.Write(0u); w.Write(0u); w.Write(names); w.Write(new byte[84]);
                names += 4 + (uint)module.Path.Length * 2;
            }

            // One thread, id 7, whose stack memory is stack.Length * 8 bytes at stackRva; the list
            // is 4 + 48 bytes in all.
            w.Write(1u); w.Write(7u); w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0UL); w.Write(0xE1F00000UL); w.Write((uint)stack.Length * 8); w.Write(stackRva); w.Write(0u); w.Write(0u);
            // Exception block for thread 7 with the given code and address, 168 bytes long so the
            // stack starts exactly at stackRva.
            w.Write(7u); w.Write(0u); w.Write(code); w.Write(0u); w.Write(0UL); w.Write(exceptionAddress); w.Write(0u); w.Write(0u); w.Write(new byte[120]); w.Write(0u); w.Write(0u);
            foreach (ulong value in stack)
            {
                w.Write(value);
            }

            foreach (var module in modules)
            {
                // Each name is its byte length followed by the UTF-16 path, matching the offsets
                // advanced above.
                w.Write((uint)module.Path.Length * 2); w.Write(Encoding.Unicode.GetBytes(module.Path));
            }

            return memory.ToArray();
        }

        // Runs the crash reporter service in an application domain that has its own config file.
        public class ServiceInDomain : MarshalByRefObject
        {
            private CrashReporterService service;

            /// <summary>
            /// Start and Stop must be called in that order; Stop also disposes the service.
            /// </summary>
            public void Start()
            {
                service = new CrashReporterService();
                service.Start();
            }

            public void Stop()
            {
                service.Stop();
                service.Dispose();
            }
        }

        private class FixedUploader : AbstractUploaderBase
        {
            private readonly bool result;

            /// <summary>
            /// Takes .exception files and returns the fixed result without touching the file.
            /// </summary>
            public FixedUploader(bool result) : base(new[] { ".exception" })
            {
                this.result = result;
            }

            public override Task<bool> UploadAsync(string path) => Task.FromResult(result);
        }

        // Answers with the given statuses in turn; "503:3" adds the header Retry-After: 3.
        private class ScriptedHandler : HttpMessageHandler
        {
            private readonly string[] responses;

            public ScriptedHandler(string[] responses)
            {
                this.responses = responses;
            }

            public int Requests { get; private set; }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Each entry is a status or status:seconds; the seconds become a Retry-After
                // header.
                string[] response = responses[Requests++].Split(':');
                var message = new HttpResponseMessage((HttpStatusCode)int.Parse(response[0]));
                if (response.Length > 1)
                {
                    message.Headers.Add("Retry-After", response[1]);
                }

                return Task.FromResult(message);
            }
        }

        private class RecordingDelayer : IAsyncDelayer
        {
            public List<int> Seconds { get; } = new List<int>();

            public Task DelayAsync(int seconds)
            {
                // Returns at once so retry tests do not actually wait.
                Seconds.Add(seconds);
                return Task.CompletedTask;
            }
        }
    }
}

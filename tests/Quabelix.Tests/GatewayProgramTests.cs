using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using McuStandIn;
using Newtonsoft.Json.Linq;
using Quabelix.Stubs.LoopbackHttp;
using Xunit;

namespace Quabelix.Tests
{
    /// <summary>
    /// The gateway program (037's exe) run as its users run it: under <c>script</c> (a terminal, so
    /// that Ctrl+C reaches Topshelf and AppServiceControl.Stop runs), from its build folder with its
    /// shipped App.config and Teams stand-in directory, beside the sign-in and MCU stand-ins. Its ports
    /// are fixed by that config, so this collection runs alone.
    /// </summary>
    [Collection(Name)]
    public sealed class GatewayProgramTests
    {
        /// <summary>
        /// Shared by the Collection attribute and the CollectionDefinition at the end of the file;
        /// the definition turns off parallel runs for this collection.
        /// </summary>
        public const string Name = "Gateway program";

        /// <summary>
        /// The exact set of services the gateway must report as initialized. The test sorts both
        /// sides before comparing, so the order here does not matter, but a missing or extra name
        /// fails it.
        /// </summary>
        private static readonly string[] AppServices =
        {
            "AppConfigurationService", "PmxMediaService", "MediaProtocolPairRegistrationService", "TeamsMediaPlatformService",
            "GraphCallingPlatformService", "HealthProbeService", "GatewayCallControl", "CallingService",
            "ProtocolPairRegistrationService", "AvatarPolicyService", "McuAccessPointService", "EventsManagerService",
        };

        /// <summary>
        /// Matches a lifecycle line in one of two forms: a quoted display name followed by the type
        /// name in parentheses (group 1), or a bare name (group 2). Only one of the two captures,
        /// so joining them gives the name. Group 3 is the event. Example:
        /// "ServiceStartStopInterceptor Service HealthProbeService started!" gives group 2
        /// "HealthProbeService" and group 3 "started".
        /// </summary>
        private static readonly Regex ServiceLine = new Regex(@"ServiceStartStopInterceptor Service (?:'[^']*' \((\w+)\)|(\w+)) (initialized|started|stopped)!");

        [Fact]
        public async Task StartsEveryServiceListensAnswersHealthAndStopsInReverseOnCtrlC()
        {
            // The constructor returns only after the gateway has printed its Ctrl+C prompt, so its
            // ports are expected to be bound by the next line.
            using (var gateway = new GatewayProgram())
            using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + GatewayProgram.Setting("lbHealthProbePort") + "/health/") })
            {
                // Checks only that each configured TCP port accepts a connection. Each connection
                // is closed at once.
                foreach (string port in new[] { GatewayProgram.Setting("mcuCallControlPort"), GatewayProgram.Setting("appCallControlPorts/internalPort"), GatewayProgram.Setting("lbHealthProbePort") })
                {
                    using (var client = new TcpClient())
                    {
                        await client.ConnectAsync(IPAddress.Loopback, int.Parse(port, CultureInfo.InvariantCulture));
                    }
                }

                // A freshly started node answers the probe with 200 and the body "true".
                Assert.Equal((HttpStatusCode.OK, "true"), await GetAsync(http, "probe"));
                Assert.Equal(new JObject { ["node_status"] = "Active", ["number_of_calls"] = 0 }, JObject.Parse((await GetAsync(http, "properties")).Body));
                // Setting the status to WaitingForTermination must switch the probe to 503 and
                // "false", and the properties must report the new status.
                var status = new StringContent(new JObject { ["status"] = "WaitingForTermination" }.ToString(), Encoding.UTF8, "application/json");
                Assert.Equal(HttpStatusCode.OK, (await http.PutAsync("status", status)).StatusCode);
                Assert.Equal((HttpStatusCode.ServiceUnavailable, "false"), await GetAsync(http, "probe"));
                Assert.Equal("WaitingForTermination", (string)JObject.Parse((await GetAsync(http, "properties")).Body)["node_status"]!);
                Assert.Contains(gateway.Lines, line => line.Contains("No Azure Event Hub connection string: call events are off"));

                // Stop has to come before the lifecycle lines are read, because the "stopped"
                // lines are only logged during shutdown. Exit code 0 is expected.
                Assert.Equal(0, gateway.Stop());

                // Groups the matched lines by event. Within each group the log order is kept, and
                // an event with no lines gives an empty sequence rather than an exception.
                ILookup<string, string> services = gateway.Lines.Select(line => ServiceLine.Match(line)).Where(m => m.Success)
                    .ToLookup(m => m.Groups[3].Value, m => m.Groups[1].Value + m.Groups[2].Value);
                Assert.Equal(AppServices.OrderBy(s => s), services["initialized"].OrderBy(s => s));
                // Services must start in the same order in which they were initialized.
                Assert.Equal(services["initialized"], services["started"]);
                // They must stop in exactly the reverse of the start order.
                Assert.Equal(services["started"].Reverse(), services["stopped"]);
                Assert.Contains(gateway.Lines, line => line.Contains("The PexTeamsConnector service has stopped."));
            }
        }

        [Fact]
        public async Task McuCallJoinsTheMeetingCarriesMediaThroughTeamsAndHangUpReleasesTokenAndPorts()
        {
            // Takes the first meeting from the directory file in the build folder. Its vtcId,
            // tenantId and participants drive the call and the roster check.
            JToken meeting = JObject.Parse(File.ReadAllText(Path.Combine(GatewayProgram.Folder, "teams-directory.json")))["meetings"]![0]!;
            string certDir = Path.Combine(Path.GetTempPath(), "mcu-stand-in-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Two UDP sockets on ephemeral loopback ports play the MCU's audio and video
                // endpoints. The datagrams the gateway sends back arrive on them.
                using (var audio = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (var video = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                using (var mcu = new McuServer(SelfSignedCertificate.Create(certDir)))
                using (GatewayProgram gateway = GatewayProgram.WithSignIn())
                {
                    var client = new GatewayClient("https://127.0.0.1:" + GatewayProgram.Setting("mcuCallControlPort") + "/", mcu.Certificate);
                    JObject incoming = mcu.NewCall("conf-" + meeting["vtcId"], (string)meeting["vtcId"]!, (string)meeting["tenantId"]!, "teams_conference", "alice@mcu.example", "Alice");
                    // The offered media ports are replaced with the real ephemeral ports, so the
                    // gateway's media comes back to these two sockets.
                    incoming["media"]!["audio"]!["port"] = ((IPEndPoint)audio.Client.LocalEndPoint).Port;
                    incoming["media"]!["video"]!["port"] = ((IPEndPoint)video.Client.LocalEndPoint).Port;
                    string uuid = (string)incoming["participant_uuid"]!;

                    JObject answer = await client.IncomingAsync(incoming);
                    // The whole answer is passed as the failure message so that a failed setup can
                    // be diagnosed.
                    Assert.True((bool)answer["succeeded"]!, answer.ToString());
                    Assert.Equal("127.0.0.1:" + GatewayProgram.Setting("mcuCallControlPort"), (string)answer["result"]!["contact"]!);
                    // The gateway's token request carries its own RTP ports for audio, video and
                    // presentation. Those ports are the send targets below.
                    JToken media = mcu.WaitFor("request_token", uuid, timeoutMs: 30000).Body!["media"]!;
                    Assert.True((bool)(await client.AckAsync(uuid))["succeeded"]!);

                    // The meeting's participants, without the gateway's own, each get a tag from the MCU.
                    JToken roster = mcu.WaitFor("roster", uuid, timeoutMs: 30000).Body!["roster"]!;
                    Assert.Equal(meeting["participants"]!.Select(p => (string)p["id"]!).OrderBy(id => id), roster["add"]!.Select(p => (string)p["id"]!).OrderBy(id => id));
                    // The tag the MCU assigned to the meeting's first participant. The VSR below
                    // targets this tag.
                    uint tag = mcu.FindParticipant(uuid)!.RosterTags[(string)meeting["participants"]![0]!["id"]!];

                    // MCU audio -> pmx -> Teams audio socket -> (echo) -> pmx -> MCU.
                    byte[] audioPacket = RtpPacket(96, 0x1234, 0xA1);
                    Assert.Equal(audioPacket, await SendUntilReceived(audio, audioPacket, (int)media["audio"]!["port"]!));

                    // The MCU's VSR for the participant's tag subscribes a Teams socket to its video; the
                    // MCU's video reaches Teams as a frame and comes back from that participant.
                    int gatewayVideoPort = (int)media["video"]!["port"]!;
                    // The video packet uses the first video SSRC from the offer, so its stream
                    // matches the one the gateway was told about.
                    uint videoSsrc = (uint)incoming["media"]!["video"]!["ssrcs"]![0]!;
                    byte[] videoPacket = RtpPacket(97, videoSsrc, 0xB2), vsr = VsrPacket(videoSsrc, tag, 320, 180, 15000);
                    // The callback resends the VSR before each video packet, so the subscription
                    // is retried in every 100 ms round until video comes back.
                    Assert.Equal(videoPacket, await SendUntilReceived(video, videoPacket, gatewayVideoPort,
                        () => video.Send(vsr, vsr.Length, new IPEndPoint(IPAddress.Loopback, gatewayVideoPort + 1))));

                    // The MCU hangs up: the token is released and the call's RTP and RTCP ports are free again.
                    int[] ports = new[] { "audio", "video", "presentation" }.SelectMany(m => new[] { (int)media[m]!["port"]!, (int)media[m]!["port"]! + 1 }).ToArray();
                    // While the call is up, none of them can be bound, which shows the gateway
                    // holds all of them.
                    Assert.DoesNotContain(ports, CanBind);
                    Assert.True((bool)(await client.EventsAsync(mcu.NewEvents(uuid, "disconnect")))["succeeded"]!);
                    mcu.WaitFor("release_token", uuid, timeoutMs: 30000);
                    Assert.Null(mcu.FindParticipant(uuid)!.Token);
                    // The ports are freed without a fixed timing, so they are polled for about 10
                    // s.
                    await Until(() => ports.All(CanBind));
                    Assert.Equal(0, gateway.Stop());
                }
            }
            finally
            {
                // Recursive delete. It runs even when an assertion failed.
                Directory.Delete(certDir, true);
            }
        }

        [Fact]
        public void UnhandledExceptionLeavesExceptionFileInCrashDir()
        {
            // The gateway's own fault policy and dumper, installed as AppServiceControl.Start does, in a
            // small process of their own (Mono's C# shell) whose thread then throws.
            string crashDir = ConfigurationManager.OpenExeConfiguration(GatewayProgram.Exe).AppSettings.Settings["CrashDir"].Value;
            Directory.CreateDirectory(crashDir);
            // A marker unique to this run. It picks out this run's dump from any older files in
            // the shared crash folder.
            string marker = "job 10 " + Guid.NewGuid();
            string workDir = Path.Combine(Path.GetTempPath(), "gateway-crash-" + Guid.NewGuid().ToString("N")); // Mono leaves its own crash files here
            Directory.CreateDirectory(workDir);
            // The shell gets one -r:"path" reference for the exe and for each of four assemblies
            // in its build folder. The quotes keep paths with spaces intact.
            var shell = new ProcessStartInfo("csharp", string.Join(" ", new[] { GatewayProgram.Exe }
                .Concat(new[] { "Quabelix.CrashReport", "Quabelix.Logging", "Quabelix.Logging.NLog", "NLog" }.Select(a => Path.Combine(GatewayProgram.Folder, a + ".dll")))
                .Select(a => "-r:\"" + a + "\"")))
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // One second of slack on each side, because the dump's file name only has one-second
            // resolution.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            int exitCode;
            string shellOutput;
            using (Process process = Process.Start(shell)!)
            {
                // The script builds a logger, installs the policy with a dumper that writes into
                // crashDir, and throws the marker on a new thread. The 30 s sleep keeps the shell
                // from ending its script before the thread's exception is handled. crashDir is
                // placed inside a verbatim string literal.
                process.StandardInput.Write(
                    "var logger = new Quabelix.Logging.NLog.LoggerFactory(NLog.LogManager.LogFactory).Create(typeof(TeamsGatewayV3.ApplicationFaultPolicy));\n" +
                    "new TeamsGatewayV3.ApplicationFaultPolicy(new Quabelix.CrashReport.FileSystemExceptionDumper(@\"" + crashDir + "\", logger), logger).Install();\n" +
                    "new System.Threading.Thread(() => { throw new InvalidOperationException(\"" + marker + "\"); }).Start();\n" +
                    "System.Threading.Thread.Sleep(30000);\n");
                // Closing stdin ends the shell's input, so it runs what it has read.
                process.StandardInput.Close();
                // Both streams are read before the wait, so a full pipe cannot block the child
                // while the test waits for it.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }

                // After a possible Kill, this wait without a limit makes ExitCode readable.
                process.WaitForExit();
                (exitCode, shellOutput) = (process.ExitCode, output.Result + error.Result);
            }

            DateTime after = DateTime.UtcNow.AddSeconds(1);
            Directory.Delete(workDir, true);
            Assert.True(exitCode != 0, shellOutput); // the policy ends the process (FailFast)
            // Exactly one exception file may contain the marker. Other files in the folder are
            // ignored.
            string file = Assert.Single(Directory.GetFiles(crashDir, "*.exception"), f => File.ReadAllText(f).Contains(marker));
            JObject dump = JObject.Parse(File.ReadAllText(file));
            // The file is deleted before the remaining checks, so it does not stay behind if one
            // of them fails.
            File.Delete(file);
            // The file name is the write time in yyyy_MM_dd_HH_mm_ss; ParseExact throws on any
            // other name. Because the bounds are taken from UtcNow, the name must be in UTC.
            DateTime written = DateTime.ParseExact(Path.GetFileNameWithoutExtension(file), "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture);
            Assert.InRange(written, before, after);
            Assert.Equal(marker, (string)dump["Exception"]!["Message"]!);
            Assert.StartsWith("System.InvalidOperationException: " + marker, (string)dump["ExceptionToString"]!);
        }

        private static async Task<(HttpStatusCode Status, string Body)> GetAsync(HttpClient http, string path)
        {
            // Returns the status and the body together and disposes the response afterwards.
            using (HttpResponseMessage response = await http.GetAsync(path))
            {
                return (response.StatusCode, await response.Content.ReadAsStringAsync());
            }
        }

        /// <summary>Sends (after the extra step) every 100 ms until a datagram comes back: media flows once the Teams sockets are Active.</summary>
        private static async Task<byte[]> SendUntilReceived(UdpClient socket, byte[] datagram, int toPort, Action? before = null)
        {
            // One receive is started before the first send, so a reply that arrives between two
            // sends is not missed. The loop resends every 100 ms until the receive completes or 20
            // s pass.
            Task<UdpReceiveResult> receive = socket.ReceiveAsync();
            for (DateTime deadline = DateTime.UtcNow.AddSeconds(20); !receive.IsCompleted && DateTime.UtcNow < deadline;)
            {
                before?.Invoke();
                socket.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, toPort));
                await Task.WhenAny(receive, Task.Delay(100));
            }

            Assert.True(receive.IsCompleted, "nothing came back from port " + toPort);
            // Awaiting rethrows if the receive faulted.
            return (await receive).Buffer;
        }

        /// <summary>
        /// Returns true only if a new UDP socket can bind the loopback port. Any SocketException
        /// counts as in use.
        /// </summary>
        private static bool CanBind(int port)
        {
            // Mono binds UDP sockets with SO_REUSEADDR, which would share a port still held: off here.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        private static async Task Until(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, about 10 s in all. A final check then decides
            // the assertion.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(condition());
        }

        /// <summary>
        /// 8 fixed bytes, the 4-byte big-endian SSRC, then 160 copies of the payload byte, 172
        /// bytes in all. Example: RtpPacket(96, 0x1234, 0xA1) has 00 00 12 34 at bytes 8 to 11.
        /// </summary>
        private static byte[] RtpPacket(byte payloadType, uint ssrc, byte payload) =>
            new byte[] { 0x80, payloadType, 0, 1, 0, 0, 0, 0 }.Concat(BigEndian(ssrc)).Concat(Enumerable.Repeat(payload, 160)).ToArray();

        /// <summary>A VSR in the pmx stand-in's RTCP APP form (stubs/pmx/pmx.c): one entry.</summary>
        private static byte[] VsrPacket(uint ssrc, uint msi, int width, int height, uint milliFps) =>
            new byte[] { 0x80, 204, 0, 8 }.Concat(BigEndian(ssrc)).Concat(Encoding.ASCII.GetBytes("PVSR")).Concat(BigEndian(msi)).Concat(BigEndian(1))
                .Concat(new byte[] { 97, 0, (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height, 0, 0 })
                .Concat(BigEndian(0)).Concat(BigEndian(milliFps)).ToArray();

        /// <summary>
        /// HostToNetworkOrder only takes an int. The casts keep all 32 bits, so values above
        /// int.MaxValue survive, and GetBytes then returns the bytes in network order. Example:
        /// 0x1234 gives 00 00 12 34.
        /// </summary>
        private static IEnumerable<byte> BigEndian(uint value) => BitConverter.GetBytes((uint)IPAddress.HostToNetworkOrder((int)value));

        /// <summary>
        /// TeamsGatewayV3.exe from its build folder, started as the README does:
        /// <c>MONO_IOMAP=all TERM=xterm script -qfec "exec mono TeamsGatewayV3.exe" /dev/null</c>, stopped by Ctrl+C on
        /// that terminal. Disposing kills what is still running.
        /// </summary>
        private sealed class GatewayProgram : IDisposable
        {
            private static readonly Lazy<int> SignIn = new Lazy<int>(() =>
            {
                int port = new Uri(ConfigurationManager.OpenExeConfiguration(Exe).AppSettings.Settings["OpenIdConfigurationUrl"].Value).Port;
                try
                {
                    new SignInStandIn.SignInService(port, "https://graph.microsoft.com", SignInStandIn.LoopbackCertificate.Ensure(SignInStandIn.LoopbackCertificate.DefaultFolder)).Start();
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    // A sign-in stand-in started by hand (README) already serves there.
                }

                return port;
            });

            /// <summary>
            /// The `script` process. Its child runs mono with the gateway.
            /// </summary>
            private readonly Process script;
            /// <summary>
            /// Every output line, in arrival order. The list also serves as the lock and the
            /// Monitor that WaitFor waits on and OnLine pulses.
            /// </summary>
            private readonly List<string> lines = new List<string>();

            public GatewayProgram()
            {
                _ = StandIns.ServerCertificateThumbprint; // the server certificate its App.config names, in the LocalMachine store

                // For `script`, -q keeps it quiet, -f flushes output as it comes, -e returns the
                // child's exit code and -c gives the command. The transcript goes to /dev/null.
                script = new Process
                {
                    StartInfo = new ProcessStartInfo("script", "-qfec \"exec mono TeamsGatewayV3.exe\" /dev/null")
                    {
                        WorkingDirectory = Folder,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    },
                };
                script.StartInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
                script.StartInfo.EnvironmentVariables["TERM"] = "xterm"; // Mono's console handles Ctrl+C only on a terminal type it knows (not "dumb")
                // Stdout and stderr feed the same list, so their lines are interleaved in the
                // order they arrive.
                script.OutputDataReceived += OnLine;
                script.ErrorDataReceived += OnLine;
                script.Start();
                script.BeginOutputReadLine();
                script.BeginErrorReadLine();
                // Waits up to two minutes. On a timeout it kills the process and throws with the
                // last 30 lines.
                WaitFor("press Control+C to exit");
            }

            /// <summary>
            /// Walks up from the test's base folder to the first folder that holds
            /// TeamsGateway.slnx.
            /// </summary>
            public static string Root { get; } = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

            /// <summary>The exe's build folder, of the test's own configuration (bin/&lt;configuration&gt;/net48).</summary>
            public static string Folder { get; } = Path.Combine(Root, "TeamsGatewayV3", "bin",
                Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)))!, "net48");

            public static string Exe => Path.Combine(Folder, "TeamsGatewayV3.exe");

            public string[] Lines
            {
                // Returns a snapshot copy, so callers can enumerate it while output keeps
                // arriving.
                get { lock (lines) { return lines.ToArray(); } }
            }

            /// <summary>The sign-in stand-in on the port the config names, then the gateway.</summary>
            public static GatewayProgram WithSignIn()
            {
                _ = SignIn.Value;
                return new GatewayProgram();
            }

            /// <summary>A value of the shipped config's botConfig section, by element path.</summary>
            public static string Setting(string path) =>
                path.Split('/').Aggregate(XDocument.Load(Exe + ".config").Root!.Element("botConfig")!, (element, name) => element.Element(name)!).Value.Trim();

            /// <summary>Ctrl+C on the terminal; the exit code once the program has ended.</summary>
            public int Stop()
            {
                // Writes a raw 0x03 byte to the pseudo-terminal. The terminal turns it into an
                // interrupt for the foreground program.
                script.StandardInput.BaseStream.Write(new byte[] { 3 }, 0, 1);
                script.StandardInput.BaseStream.Flush();
                // Fails after two minutes and shows the last 30 lines.
                Assert.True(script.WaitForExit(120000), "the gateway did not stop:\n" + string.Join("\n", Lines.Skip(Lines.Length - 30)));
                // The wait without a limit also lets the asynchronous line handlers finish, so
                // Lines holds the final shutdown lines when the caller reads them.
                script.WaitForExit();
                return script.ExitCode;
            }

            public void Dispose()
            {
                if (!script.HasExited)
                {
                    // On Linux, this /proc file lists the direct children of the `script` thread,
                    // such as the mono process. They are killed first, because killing `script`
                    // alone could leave them running. If the file is absent, no child is killed.
                    string children = Path.Combine("/proc", script.Id.ToString(CultureInfo.InvariantCulture), "task", script.Id.ToString(CultureInfo.InvariantCulture), "children");
                    foreach (string child in File.Exists(children) ? File.ReadAllText(children).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0])
                    {
                        Process.GetProcessById(int.Parse(child, CultureInfo.InvariantCulture)).Kill();
                    }

                    script.Kill();
                    script.WaitForExit(10000);
                }

                script.Dispose();
            }

            private void WaitFor(string text)
            {
                DateTime deadline = DateTime.UtcNow.AddMinutes(2);
                lock (lines)
                {
                    // The loop re-checks after every pulse, since each new line wakes it even when
                    // it does not match.
                    while (!lines.Any(line => line.Contains(text)))
                    {
                        TimeSpan left = deadline - DateTime.UtcNow;
                        // Monitor.Wait releases the lock so that OnLine can add lines, and it
                        // returns false on a timeout. A last check then catches a match that
                        // arrived just at the deadline.
                        if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left) && !lines.Any(line => line.Contains(text)))
                        {
                            // The constructor calls this method, so a throwing constructor never
                            // hands back an object to dispose. The process is therefore killed
                            // here.
                            Dispose();
                            throw new TimeoutException("the gateway logged no \"" + text + "\":\n" + string.Join("\n", lines.Skip(lines.Count - 30)));
                        }
                    }
                }
            }

            private void OnLine(object sender, DataReceivedEventArgs e)
            {
                // Null data marks the end of a stream and is skipped.
                if (e.Data != null)
                {
                    lock (lines)
                    {
                        // The terminal ends lines with CR LF, so the trailing CR is removed before
                        // the lines are matched.
                        lines.Add(e.Data.TrimEnd('\r'));
                        Monitor.PulseAll(lines);
                    }
                }
            }

            private static string FindRoot(string dir)
            {
                while (!File.Exists(Path.Combine(dir, "TeamsGateway.slnx")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
                }

                return dir;
            }
        }
    }

    /// <summary>
    /// This collection does not run in parallel with any other test collection, because the
    /// gateway's ports come from a fixed config.
    /// </summary>
    [CollectionDefinition(GatewayProgramTests.Name, DisableParallelization = true)]
    public sealed class GatewayProgramCollection
    {
    }
}

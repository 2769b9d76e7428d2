/*
 * Each test builds its own LoggingConfiguration with a MemoryTarget, wraps it in a LogFactory and
 * checks the lines rendered there. The first test drives the fluent logger made by
 * Quabelix.Logging.NLog.LoggerFactory. The second feeds GStreamer-format text through a scripted
 * named-pipe reader into the handler built by LogHandlerFactory, and checks the level and logger
 * name each line is logged under.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using Quabelix.IO;
using Quabelix.Logging;
using Quabelix.Logging.Gst;
using Quabelix.Logging.NLog;
using Xunit;

namespace Quabelix.Tests
{
    [Collection("NLog configuration")] // NLog's item factory is global: configs are not loaded side by side
    public class LoggingTests
    {
        [Fact]
        public void LoggerFactoryWritesThroughNLogWithPexLayoutRenderers()
        {
            // Registers the layout renderers from the assembly holding PexNLogLogger on NLog's
            // shared item factory. This comes first so the pex-* names are known when the layout
            // string below is turned into a layout.
            ConfigurationItemFactory.Default.RegisterItemsFromAssembly(typeof(PexNLogLogger).Assembly);
            var target = new MemoryTarget
            {
                Layout = "${level}|${message}|${pex-keyvalue:key=k:value=v}|${pex-all-event-properties}|${pex-appsetting:item=missing:default=none}"
            };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            var logFactory = new LogFactory(config);

            var logger = new Quabelix.Logging.NLog.LoggerFactory(logFactory).Create("test");
            logger.Info().Message("hello").Add("CallId", "42").Write();

            // Exactly one line is expected. The key-value renderer's text begins with k=, the
            // CallId property's name and value appear after it, and the app setting that does not
            // exist falls back to its default, so the line ends with none.
            var line = Assert.Single(target.Logs);
            Assert.StartsWith("Info|hello|k=", line);
            Assert.Contains("CallId", line);
            Assert.Contains("42", line);
            Assert.EndsWith("none", line);
        }

        /// <summary>
        /// Each case gives a raw line and the expected level|logger|message. A parsed line is
        /// logged at its own level under Gst.&lt;category&gt; with only its trailing message text.
        /// A line that does not parse is logged whole at Warn under plain Gst.
        /// </summary>
        [Theory]
        [InlineData("0:00:01.000000000  4242 0x7f01 WARN  rtpbin gstrtpbin.c:123:on_timeout:<rtpbin0> session timed out", "Warn|Gst.rtpbin|session timed out")]
        [InlineData("0:00:01.000000000  4242 0x7f01 ERROR  pmx pmx.c:9:run: failed", "Error|Gst.pmx|failed")]
        [InlineData("not a GStreamer line", "Warn|Gst|not a GStreamer line")]
        public void GstLogLinesFromThePipeAreLoggedAtTheirLevelUnderTheirCategory(string gstLine, string expected)
        {
            var target = new MemoryTarget { Layout = "${level}|${logger}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            var pipeReader = new PipeReader();

            // The handler gets its reader from PipeReaderFactory, which returns the test's
            // PipeReader whatever pipe name or buffer size is asked for. The handler is disposed
            // only after the line has been delivered.
            using (new LogHandlerFactory(new PipeReaderFactory(pipeReader), new Quabelix.Logging.NLog.LoggerFactory(new LogFactory(config))).Create())
            {
                // Raises MessageReceived on this thread with the line's UTF-8 bytes, as if they
                // had come in on the pipe.
                pipeReader.Receive(gstLine);
            }

            Assert.Equal(expected, Assert.Single(target.Logs));
        }

        private sealed class PipeReaderFactory : INamedPipeMessageReaderFactory
        {
            private readonly INamedPipeMessageReader reader;

            public PipeReaderFactory(INamedPipeMessageReader reader) => this.reader = reader;

            /// <summary>
            /// Ignores both arguments and returns the one reader passed in.
            /// </summary>
            public INamedPipeMessageReader Create(string pipeName, int bufferSize) => reader;
        }

        private sealed class PipeReader : INamedPipeMessageReader
        {
            public event EventHandler<NamedPipeMessageReceivedEventArgs> MessageReceived;

            /// <summary>
            /// A new task that is never completed on each read, so the reader never appears
            /// finished.
            /// </summary>
            public Task Completion => new TaskCompletionSource<object>().Task;

            public string PipeName => "test";

            public string PipeDevicePath => "test";

            public void Receive(string line) => MessageReceived?.Invoke(this, new NamedPipeMessageReceivedEventArgs(Encoding.UTF8.GetBytes(line)));

            /// <summary>
            /// Start, Stop and Dispose do nothing; messages arrive only through Receive.
            /// </summary>
            public void Start()
            {
            }

            public void Stop()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}

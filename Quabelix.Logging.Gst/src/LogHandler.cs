/*
 * Receives GStreamer debug output over a named pipe and forwards it to the logger. Each pipe
 * message is decoded as UTF-8, trimmed and matched against the GStreamer log line layout. Lines
 * that don't match are logged as warnings as they are. Lines that match are split into fields and
 * passed to Log. Disposing releases the pipe reader.
 */
using Quabelix.IO;
using Quabelix.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Quabelix.Logging.Gst
{
    /// <summary>
    /// GStreamer log handler.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed partial class LogHandler : ThreadSafeDisposable, ILogHandler
    {
        private const string LoggerPrefix = "Gst";
        private const int PipeBufferSize = 32;

        /// <summary>
        /// The pipe name starts with the app domain's friendly name, so app domains with different
        /// names get different pipes.
        /// </summary>
        private static readonly string PipeName = string.Format(CultureInfo.InvariantCulture, "{0}.PexGstLogPipe", AppDomain.CurrentDomain.FriendlyName);

        private static readonly Regex GstLogLineRegex = new Regex(@"^(?<elapsed>\d+:\d+:\d+\.\d+)\s+(?<pid>\d+)\s+(?<tid>\S+)\s+(?<logLevel>[A-Z]+)\s+(?<debugCategory>\S+) (?<file>[^\s:]+):(?<line>\d+):(?<function>[^\s:]+):(?<obj>\S*) (?<message>.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

        private readonly IDictionary<string, Func<ILoggingOperation>> gstLogMethods;
        private readonly INamedPipeMessageReader pipeReader;

        /// <inheritdoc />
        public string PipeDevicePath => pipeReader.PipeDevicePath;
        
        private ILogger Logger { get; }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if ( disposing )
            {
                pipeReader.Dispose();
            }
        }

        private void OnMessageReceived(object sender, NamedPipeMessageReceivedEventArgs e)
        {
            // Trimming removes the trailing newline, so the regex's end anchor can match.
            string message = Encoding.UTF8.GetString(e.Data.ToArray()).Trim();
            var match = GstLogLineRegex.Match(message);

            if ( !match.Success )
            {
                // Unparsed lines are still logged rather than dropped.
                Logger.Warn(message);
                return;
            }

            string elapsed = match.Groups["elapsed"].Value;
            string tid = match.Groups["tid"].Value;
            string logLevel = match.Groups["logLevel"].Value;
            string debugCategory = match.Groups["debugCategory"].Value;
            string file = match.Groups["file"].Value;
            // The group holds only digits, but a value above uint.MaxValue makes Parse throw.
            uint lineNumber = uint.Parse(match.Groups["line"].Value, NumberFormatInfo.InvariantInfo);
            string function = match.Groups["function"].Value;
            string obj = match.Groups["obj"].Value;
            string msg = match.Groups["message"].Value;

            Log(elapsed, tid, logLevel, debugCategory, file, lineNumber, function, obj, msg);
        }
    }
}

/*
 * Forwards GStreamer log lines read from a named pipe into the application's logger. The
 * constructor maps GStreamer level names to logger level methods, then creates and starts the pipe
 * reader with OnMessageReceived attached. Log writes one line as a structured entry under a
 * per-category logger name.
 */
using Quabelix.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Quabelix.Logging.Gst
{
    public sealed partial class LogHandler
    {
        /// <summary>
        /// Creates a new <see cref="LogHandler"/> that reads GStreamer log lines from its named pipe.
        /// </summary>
        public LogHandler(INamedPipeMessageReaderFactory pipeReaderFactory, ILoggerFactory loggerFactory)
        {
            Logger = loggerFactory.Create(LoggerPrefix);
            gstLogMethods = new Dictionary<string, Func<ILoggingOperation>>
            {
                ["ERROR"] = Logger.Error,
                ["WARNING"] = Logger.Warn,
                ["WARN"] = Logger.Warn,
                ["FIXME"] = Logger.Warn,
                ["INFO"] = Logger.Info,
                ["DEBUG"] = Logger.Debug,
                ["LOG"] = Logger.Trace,
                ["TRACE"] = Logger.Trace,
                ["MEMDUMP"] = Logger.Trace,
            };

            pipeReader = pipeReaderFactory.Create(PipeName, PipeBufferSize);
            // The handler is attached before Start, so messages read as soon as the reader runs
            // already have a subscriber.
            pipeReader.MessageReceived += OnMessageReceived;
            pipeReader.Start();
            // Only a faulted completion is logged; a normal or cancelled completion writes
            // nothing.
            pipeReader.Completion.ContinueWith(
                task => Logger.Error(task.Exception.GetBaseException(), "GStreamer log pipe '{0}' stopped", pipeReader.PipeDevicePath),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void Log(string elapsed, string tid, string logLevel, string debugCategory, string file, uint lineNumber, string function, string obj, string msg)
        {
            // An unknown level such as "CUSTOM" is still written, at Info, rather than dropped.
            var logMethod = gstLogMethods.TryGetValue(logLevel, out var method) ? method : Logger.Info;
            // The logger name joins prefix and category, so category GST_PADS yields
            // "<prefix>.GST_PADS" and each category gets its own name.
            logMethod()
                .LoggerName(string.Format(CultureInfo.InvariantCulture, "{0}.{1}", LoggerPrefix, debugCategory))
                .Message(msg)
                .Add("GstElapsed", elapsed)
                .Add("GstThread", tid)
                .Add("GstLevel", logLevel)
                .Add("GstFile", file)
                .Add("GstLine", lineNumber)
                .Add("GstFunction", function)
                .Add("GstObject", obj)
                .Write();
        }
    }
}

/*
 * Checks that FileSystemExceptionDumper writes a fatal exception as one JSON file, named by a
 * timestamp, into the directory it is given.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Quabelix.CrashReport;
using Quabelix.Logging;
using Xunit;

namespace Quabelix.Tests
{
    public class CrashReportTests
    {
        [Fact]
        public void FatalExceptionIsDumpedAsJsonIntoCrashDirectory()
        {
            // A fresh temp directory per run, deleted in the finally block whatever the outcome.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var dumper = new FileSystemExceptionDumper(dir, NullLogger.Instance);

                dumper.DumpFatalException("boom", new InvalidOperationException("broken"));

                var file = Assert.Single(Directory.GetFiles(dir, "*.exception"));
                // A four-digit group and five two-digit groups joined by underscores, then
                // .exception.
                Assert.Matches(@"^\d{4}_\d{2}_\d{2}_\d{2}_\d{2}_\d{2}\.exception$", Path.GetFileName(file));
                var json = JObject.Parse(File.ReadAllText(file));
                Assert.Contains("broken", json.ToString());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

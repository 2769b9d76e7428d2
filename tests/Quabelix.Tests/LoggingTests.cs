using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using Quabelix.Logging;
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

            var line = Assert.Single(target.Logs);
            Assert.StartsWith("Info|hello|k=", line);
            Assert.Contains("CallId", line);
            Assert.Contains("42", line);
            Assert.EndsWith("none", line);
        }
    }
}

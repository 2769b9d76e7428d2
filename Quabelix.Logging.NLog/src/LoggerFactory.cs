/*
 * Creates named loggers by fetching an NLog logger from the given LogFactory, or from NLog's
 * global LogManager.LogFactory when none is passed, and wrapping it in PexNLogLogger.
 */
using NLog;

namespace Quabelix.Logging.NLog
{
    public class LoggerFactory : AbstractLoggerFactory
    {
        private readonly LogFactory logFactory;
        public LoggerFactory(LogFactory logFactory = null)
        {
            this.logFactory = logFactory ?? LogManager.LogFactory;
        }

        public override Logging.ILogger Create(string name)
        {
            global::NLog.ILogger logger = this.logFactory.GetLogger(name);
            return new PexNLogLogger(logger);
        }
    }
}

/*
 * Gets an NLog logger by name from NLog's LogManager and passes it to PexNLogLogger, which is
 * returned as the library's ILogger.
 */
namespace Quabelix.Logging.NLog.CastleWindsor
{
    using Quabelix.Logging.CastleWindsor;

    public class LoggerFactory : AbstractLoggerFactory, ILoggerFactory
    {
        public override ILogger Create(string name)
        {
            global::NLog.ILogger nLogLogger = global::NLog.LogManager.GetLogger(name);

            return new PexNLogLogger(nLogLogger);
        }
    }
}

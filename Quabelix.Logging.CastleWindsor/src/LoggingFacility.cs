/*
 * Binds the generic logging facility to ILogger and ILoggerFactory, adding no members.
 */
using Quabelix.CastleWindsor.GenericLogging;

namespace Quabelix.Logging.CastleWindsor
{
    public class LoggingFacility
        : LoggingFacility<ILogger, ILoggerFactory>
    {
    }
}

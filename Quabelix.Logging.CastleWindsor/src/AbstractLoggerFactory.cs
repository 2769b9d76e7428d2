/*
 * Closes the generic logger factory base over ILogger, adding no members.
 */
using Quabelix.CastleWindsor.GenericLogging;

namespace Quabelix.Logging.CastleWindsor
{
    public abstract class AbstractLoggerFactory
        : AbstractLoggerFactory<ILogger>
    {
    }
}

/*
 * Returns the same NullLogger.Instance for every requested name; the name argument is ignored.
 */
namespace Quabelix.Logging.CastleWindsor
{
    public class NullLoggerFactory
        : AbstractLoggerFactory
    {
        public override ILogger Create(string name)
        {
            return NullLogger.Instance;
        }
    }
}

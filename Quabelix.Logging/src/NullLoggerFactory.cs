/*
 * Factory that hands out the shared no-op logger for any requested name or type.
 */
namespace Quabelix.Logging
{
    public class NullLoggerFactory : AbstractLoggerFactory
    {
        public static readonly NullLoggerFactory Instance = new NullLoggerFactory();

        public override ILogger Create(string name)
        {
            return NullLogger.Instance;
        }
    }
}

/*
 * Gathers four logger interfaces into one type with no members of its own.
 */
namespace Quabelix.Logging
{
    public interface ILogger : ILoggerCore, ILoggerExtra, ILoggerFluent, ILoggerConditional
    {
    }
}

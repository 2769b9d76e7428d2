/*
 * Contract for masking secrets in log text before it is written.
 */
namespace Quabelix.Web.Util.Logging
{
    public interface ILoggingRedactor
    {
        string Redact(string log);
    }
}

/*
 * Adds nothing to ISession, so it serves only as a separate session type.
 */
namespace Quabelix.PmxSharp
{
	public interface IPexcisionSession : ISession
	{
	}
}

/*
 * Gives Mp4Session a public face with no members beyond ISession's disposal.
 */
namespace Quabelix.PmxSharp
{
	public interface IMp4Session : ISession
	{
	}
}

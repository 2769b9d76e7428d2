/*
 * Adds nothing to IOutput, so it serves only as a separate output type.
 */
namespace Quabelix.PmxSharp
{
	public interface IPexcisionAudioOutput : IOutput
	{
	}
}

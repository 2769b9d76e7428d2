/*
 * Adds nothing to IInput, so it serves only as a separate input type.
 */
namespace Quabelix.PmxSharp
{
	public interface IPexcisionVideoInput : IInput
	{
	}
}

/*
 * These values reach the native engine as ints, with BitRate as 0.
 */
namespace Quabelix.PmxSharp
{
	public enum PacingStrategy
	{
		BitRate,
	}
}

/*
 * These values reach the native engine as ints, Audio as 0 and Video as 1, so their order matters.
 */
namespace Quabelix.PmxSharp
{
	public enum MediaType
	{
		Audio,
		Video,
	}
}

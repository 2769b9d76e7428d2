namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Where in the input's pipeline an output takes its media from.
	/// </summary>
	public enum ConnectionPoint
	{
		Encode,
		Display,
		Mixing,
		TranslatingMux,
	}
}

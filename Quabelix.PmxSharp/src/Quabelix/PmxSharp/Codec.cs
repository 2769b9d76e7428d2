namespace Quabelix.PmxSharp
{
	/// <summary>
	/// The codec an output produces; the numbers are the native engine's.
	/// </summary>
	public enum Codec
	{
		Pcm,
		Opus,
		H264,
	}
}

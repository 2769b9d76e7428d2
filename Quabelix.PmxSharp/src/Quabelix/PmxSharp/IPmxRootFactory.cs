namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Creates media engine roots.
	/// </summary>
	public interface IPmxRootFactory
	{
		/// <summary>
		/// A new root with its own native engine instance.
		/// </summary>
		IPmxRoot Create();
	}
}

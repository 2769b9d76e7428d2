namespace Quabelix.PmxSharp
{
	/// <summary>
	/// A pexcision session's state, as the native engine numbers it.
	/// </summary>
	public enum State
	{
	}
}

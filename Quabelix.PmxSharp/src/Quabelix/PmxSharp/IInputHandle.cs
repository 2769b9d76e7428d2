namespace Quabelix.PmxSharp
{
	/// <summary>
	/// What an output is connected from.
	/// </summary>
	public interface IInputHandle
	{
		uint Id { get; }
	}
}

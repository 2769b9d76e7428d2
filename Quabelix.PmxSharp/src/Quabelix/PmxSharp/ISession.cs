using System;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// A participant's media session; disposing it removes its inputs and outputs.
	/// </summary>
	public interface ISession : IDisposable
	{
	}
}

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// A session whose inputs and outputs exchange buffers with the application.
	/// </summary>
	public interface IDataSession : ISession
	{
		/// <summary>
		/// An input the application pushes buffers of the given caps into.
		/// </summary>
		IDataInput AddInput(string caps);

		/// <summary>
		/// An output that hands the application buffers of the given caps.
		/// </summary>
		IDataOutput AddOutput(string caps);
	}
}

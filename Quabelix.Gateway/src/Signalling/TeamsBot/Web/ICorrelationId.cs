namespace Quabelix.Gateway.Signalling.TeamsBot.Web
{
	/// <summary>
	/// Holds the current correlation ID used to tie related log entries together.
	/// </summary>
	public interface ICorrelationId
	{
		/// <summary>
		/// Sets the current correlation ID and returns a string.
		/// </summary>
		string SetCurrentId(string value);

		string GetCurrentId();
	}
}

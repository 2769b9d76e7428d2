namespace Quabelix.Gateway.Signalling.TeamsBot.WebApi
{
	public interface ICorrelationId
	{
		/// <summary>
		/// Returns a string besides setting the id, which callers may use.
		/// </summary>
		string SetCurrentId(string value);

		string GetCurrentId();
	}
}

using Microsoft.Graph.StatefulClient.Authentication;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Create and Release come in pairs, and each created client should be released through the
	/// same factory.
	/// </summary>
	public interface IGraphCallClientFactory
	{
		IInternalGraphCallClient Create(GraphCallClientConfig config, IRequestAuthenticationProvider authenticationProvider);
		void Release(IInternalGraphCallClient graphCallClient);
	}
}

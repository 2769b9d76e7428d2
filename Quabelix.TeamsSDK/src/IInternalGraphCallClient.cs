using System.Net.Http;
using System.Threading.Tasks;

namespace Quabelix.TeamsSDK
{
	/// <summary>
	/// Adds webhook processing, which only the hosting side that receives notifications needs.
	/// </summary>
	public interface IInternalGraphCallClient : IGraphCallClient
	{
		Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage notification);
	}
}

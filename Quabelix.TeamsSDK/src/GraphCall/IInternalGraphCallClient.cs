namespace Quabelix.TeamsSDK.Graph.Call
{
    using System.Net.Http;
    using System.Threading.Tasks;

    // Interface that extends the IGraphCallClient interface by the methods that isn't used by consumers of the interface but needs to be used by implementors.
    public interface IInternalGraphCallClient : IGraphCallClient, System.IDisposable
    {
        Task<HttpResponseMessage> ProcessNotificationAsync(HttpRequestMessage notification);
    }
}

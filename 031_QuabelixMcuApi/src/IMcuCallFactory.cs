using Quabelix.Util.WebApi.Authentication;

namespace Quabelix.McuApi
{
    public interface IMcuCallFactory
    {
        IInternalMcuCall Create (string nodeAddress, string callId, string conf, string token, ICertificateValidator validator);
        void Release (IInternalMcuCall mcuCall);
    }
}

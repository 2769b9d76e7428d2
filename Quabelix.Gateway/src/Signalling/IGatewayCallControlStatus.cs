/*
 * Reports the number of calls as a single count.
 */
namespace Quabelix.Gateway.Signalling
{
    public interface IGatewayCallControlStatus
    {
        int GetNumberOfCalls();
    }
}

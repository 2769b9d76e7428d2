/*
 * Media call between a caller leg and a callee leg that exposes each side's endpoint and can
 * connect and disconnect.
 */
namespace Quabelix.Gateway.Media.Pmx
{
    public interface IMediaCall<out TCallerLeg, out TCallLeg>
        where TCallerLeg : IMediaCallLeg
        where TCallLeg : IMediaCallLeg
    {
        IMediaEndpoint CallerMediaEndpoint { get; }
        IMediaEndpoint CalleeMediaEndpoint { get; }

        void Connect();
        void Disconnect();
    }
}

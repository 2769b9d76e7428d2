/*
 * Creates a media call from a caller leg and a callee leg, and takes finished calls back through
 * Release.
 */
namespace Quabelix.Gateway.Media.Pmx
{
    public interface IMediaCallFactory<out TCallerLeg, out TCalleeLeg>
        where TCallerLeg : IMediaCallLeg
        where TCalleeLeg : IMediaCallLeg
    {
        IMediaCall<TCallerLeg, TCalleeLeg> Create(IMediaCallLeg callerLeg, IMediaCallLeg calleeLeg);

        void Release(IMediaCall<IMediaCallLeg, IMediaCallLeg> mediaCall);
    }
}

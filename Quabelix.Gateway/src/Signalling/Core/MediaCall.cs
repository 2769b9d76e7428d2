/*
 * Wraps a call object from the Pmx media service behind the signalling layer's media call
 * interface, and builds such calls from a negotiated answer. MediaCallFactory turns one
 * MediaAnswer into two leg descriptions, asks the service for a call and wraps the result.
 * Connect, Disconnect and both endpoints pass straight through to the wrapped call. Disposing the
 * wrapper hands the call back to the service that created it.
 */
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Util;

namespace Quabelix.Gateway.Signalling.Core
{
  public sealed class MediaCall : ThreadSafeDisposable, IMediaCall<IMediaEndpoint>
  {
    public MediaCall(IPmxMediaService pmxMediaService, Quabelix.Gateway.Media.Pmx.IMediaCall<IMediaCallLeg, IMediaCallLeg> pmxMediaCall)
    {
      this.pmxMediaService = pmxMediaService;
      this.pmxMediaCall = pmxMediaCall;
    }

    public IMediaEndpoint CallerMediaEndpoint => pmxMediaCall.CallerMediaEndpoint;
    public IMediaEndpoint CalleeMediaEndpoint => pmxMediaCall.CalleeMediaEndpoint;

    public void Connect() => pmxMediaCall.Connect();
    public void Disconnect() => pmxMediaCall.Disconnect();

    /// <summary>
    /// The call is released only on explicit disposal; when disposing is false this method does
    /// nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        pmxMediaService.ReleaseMediaCall(pmxMediaCall);
      }
    }

    private readonly IPmxMediaService pmxMediaService;
    private readonly Quabelix.Gateway.Media.Pmx.IMediaCall<IMediaCallLeg, IMediaCallLeg> pmxMediaCall;
  }

  public class MediaCallFactory : IMediaCallFactory
  {
    public MediaCallFactory(IPmxMediaService pmxMediaService)
    {
      this.pmxMediaService = pmxMediaService;
    }

    public IMediaCall<IMediaEndpoint> CreateMediaCall(MediaProtocol callerMediaProtocol, MediaProtocol calleeMediaProtocol, MediaAnswer mediaAnswer)
    {
      // The caller leg takes the answer's video send and receive counts in their given order.
      MediaCallLegInfo callerMediaCallLegInfo = new MediaCallLegInfo(callerMediaProtocol,
                                                                     mediaAnswer.NumVideoSendStreams,
                                                                     mediaAnswer.NumVideoRecvStreams,
                                                                     mediaAnswer.NumPresentationSendStreams,
                                                                     mediaAnswer.EnableStudioSound);

      // Built from the same answer, but with the video send and receive counts passed in swapped
      // order. For example, an answer of 1 send and 4 receive gives the caller leg (1, 4) and the
      // callee leg (4, 1). The presentation count and studio sound are the same on both legs.
      MediaCallLegInfo calleeMediaCallLegInfo = new MediaCallLegInfo(calleeMediaProtocol,
                                                                     mediaAnswer.NumVideoRecvStreams,
                                                                     mediaAnswer.NumVideoSendStreams,
                                                                     mediaAnswer.NumPresentationSendStreams,
                                                                     mediaAnswer.EnableStudioSound);

      Quabelix.Gateway.Media.Pmx.IMediaCall<IMediaCallLeg, IMediaCallLeg> pmxMediaCall = pmxMediaService.CreateMediaCall(callerMediaCallLegInfo, calleeMediaCallLegInfo);
      // The wrapper keeps the service so that its Dispose releases this call to the same service.
      return new MediaCall(pmxMediaService, pmxMediaCall);
    }

    private readonly IPmxMediaService pmxMediaService;
  }
}

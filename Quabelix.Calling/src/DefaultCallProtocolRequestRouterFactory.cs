using Quabelix.Calling.Internal;
using Quabelix.Logging;

namespace Quabelix.Calling
{
  /// <summary>
  /// Default <see cref="ICallProtocolRequestRouterFactory{TMediaEndpoint,TMediaEndpointConfig,TCallOffer,TCallAnswer,TDisconnectInfo}"/> implementation
  /// </summary>
  public class DefaultCallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    : ICallProtocolRequestRouterFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
  {
    /// <summary>
    /// Creates an implementation of <see cref="ICallProtocolRequestRouter{TCallerLeg,TCalleeLeg,TCallProtocol,TCallInfo,TMediaEndpoint,TMediaEndpointConfig,TCallOffer,TCallAnswer,TDisconnectInfo}"/>
    /// </summary>
    /// <typeparam name="TCallerLeg">Caller Leg type to be used by the created Router</typeparam>
    /// <typeparam name="TCalleeLeg">Callee Leg type to be used by the created Router</typeparam>
    /// <typeparam name="TCallProtocol">Call Protocol type to be used by the created Router</typeparam>
    /// <typeparam name="TCallInfo">Call Info type to be used by the created Router</typeparam>
    /// <param name="callFactory">The Call Factory <see cref="ICallFactory{TMediaEndpoint,TMediaEndpointConfig,TCallOffer,TCallAnswer,TDisconnectInfo}"/> to be used by the created Router</param>
    /// <param name="offerAnswerConstraints">Specifies agreements used in constructing protocol-specific OFFERs and ANSWERs</param>
    /// <param name="mediaCallFactory">The Media Call Factory <see cref="IMediaCallFactory{TMediaEndpoint,TMediaEndpointConfig,TCallAnswer}"/> to be used by the created Router</param>
    /// <param name="logger">The Logger to be used by the created Router</param>
    public ICallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> CreateCallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo>(
      ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callFactory, 
      ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints, 
      IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory, 
      ILogger logger)
      where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> 
      where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> 
      where TCallProtocol : System.Enum
      where TCallInfo : ICallInfo<TCallProtocol>
    {
      return new CallProtocolRequestRouter<TCallerLeg, TCalleeLeg, TCallProtocol, TCallInfo, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>(callFactory, offerAnswerConstraints, mediaCallFactory, logger);
    }
  }
}

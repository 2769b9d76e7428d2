using Quabelix.Calling.Internal;
using Quabelix.Logging;
using Quabelix.Threading.Tasks;

namespace Quabelix.Calling
{
  /// <summary>
  /// Default <see cref="ICallFactory{TMediaEndpoint,TMediaEndpointConfig,TCallOffer,TCallAnswer,TDisconnectInfo}"/> implementation
  /// </summary>
  public class DefaultCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    : ICallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
  {
    private readonly ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo> callConnectorFactory;

    /// <summary>
    /// Initializes an instance of the <see cref="DefaultCallFactory{TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo}"/> class
    /// </summary>
    /// <param name="miniReactorFactory">Factory to be used by factories to be created</param>
    public DefaultCallFactory(IMiniReactorFactory miniReactorFactory)
      : this(new DefaultCallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>(miniReactorFactory))
    {
    }

    internal DefaultCallFactory(
      ICallConnectorFactory<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
        callConnectorFactory)
    {
      this.callConnectorFactory = callConnectorFactory;
    }

    /// <summary>
    /// Creates a new<see cref="ICall{TCallerLeg,TCalleeLeg,TMediaEndpointConfig,TCallOffer,TDisconnectInfo}"/>
    /// </summary>
    /// <typeparam name="TCallerLeg">Caller leg to be used by the call</typeparam>
    /// <typeparam name="TCalleeLeg">Callee leg to be used by the call</typeparam>
    /// <param name="callerLeg">Caller leg</param>
    /// <param name="calleeLeg">Callee leg</param>
    /// <param name="offerAnswerConstraints">Specifies agreements used in constructing protocol-specific OFFERs and ANSWERs</param>
    /// <param name="mediaCallFactory">Media Call Factory used by the call</param>
    /// <param name="correlationContext">Correlation context for the call</param>
    /// <param name="logger">Logger to be used by the call</param>
    /// <returns>A newly created <see cref="ICall{TCallerLeg,TCalleeLeg,TMediaEndpointConfig,TCallOffer,TDisconnectInfo}"/></returns>
    public ICall<TCallerLeg, TCalleeLeg, TMediaEndpointConfig, TCallOffer, TDisconnectInfo> CreateCall<TCallerLeg, TCalleeLeg>(
      TCallerLeg callerLeg, 
      TCalleeLeg calleeLeg,
      ICallOfferAnswerConstraints<TCallOffer, TCallAnswer> offerAnswerConstraints,
      IMediaCallFactory<TMediaEndpoint, TMediaEndpointConfig, TCallAnswer> mediaCallFactory, 
      CorrelationContext correlationContext,
      ILogger logger)
      where TCallerLeg : ICallerLeg<TMediaEndpoint, TCallAnswer, TDisconnectInfo> 
      where TCalleeLeg : ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>
    {
      return new Call<TCallerLeg, TCalleeLeg, TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer, TDisconnectInfo>(callerLeg, calleeLeg, offerAnswerConstraints, mediaCallFactory, correlationContext, logger, callConnectorFactory);
    }
  }
}

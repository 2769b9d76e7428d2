/*
 * Binds the generic Quabelix.Calling caller-leg, callee-leg, protocol-handler and
 * media-call-factory interfaces to this gateway's media endpoint, protocol, offer, answer,
 * disconnect and call types, adding no members.
 */
using Quabelix.Gateway.Media.Pmx;

namespace Quabelix.Gateway.Signalling.Core
{
  public interface ICallerLeg : Quabelix.Calling.ICallerLeg<IMediaEndpoint, MediaAnswer, DisconnectInfo>
  {
  }

  public interface ICalleeLeg : Quabelix.Calling.ICalleeLeg<IMediaEndpoint, MediaProtocol, MediaOffer, MediaAnswer, DisconnectInfo>
  {
  }

  public interface ICallProtocolHandler : Quabelix.Calling.ICallProtocolHandler<ICalleeLeg, CallProtocol, CallInfo>
  {
  }

  public interface IMediaCallFactory : Quabelix.Calling.IMediaCallFactory<IMediaEndpoint, MediaProtocol, MediaAnswer>
  {
  }
}

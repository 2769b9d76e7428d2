using System;
using Quabelix.Threading.Tasks;

namespace Quabelix.Calling
{
  /// <summary>
  /// Provides information about the reason for a <see cref="ICallLeg{TMediaEndpoint,TAnswer,TDisconnectInfo}"/>, and a <see cref="ICall{TCallerLeg,TCalleeLeg,TMediaEndpointConfig,TCallOffer,TDisconnectInfo}"/> disconnect.
  /// <typeparam name="TDisconnectInfo">The call protocol-specific information</typeparam>
  /// </summary>
  public sealed class DisconnectReason<TDisconnectInfo>
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DisconnectReason{TDisconnectInfo}"/> class.
    /// </summary>
    /// <param name="message">Disconnect reason message</param>
    /// <param name="info">Call protocol-specific information related to the disconnect</param>
    public DisconnectReason(string message, TDisconnectInfo info = default)
    {
      if (string.IsNullOrEmpty(message))
      {
        throw new ArgumentNullException(nameof(message));
      }

      this.Message = message;
      this.Info = info;
    }

    /// <summary>
    /// Disconnect reason message.
    /// Use this information for logging purposes.
    /// </summary>
    public string Message { get; }
    
    /// <summary>
    /// Call protocol-specific information related to the disconnect.
    /// Note: this should typically be surfaced as a call protocol-specific details, e.g. code, type, etc.
    /// </summary>
    public TDisconnectInfo Info { get; }
  }
}

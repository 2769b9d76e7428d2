using System;
using Quabelix.Threading.Tasks;

namespace Quabelix.Calling
{
  /// <summary>
  /// Provides data for the event that is raised when a Call is disconnected from one of the Disconnectables
  /// </summary>
  /// <typeparam name="TDisconnectInfo">The call protocol-specific information</typeparam>
  public sealed class DisconnectEventArgs<TDisconnectInfo> : EventArgs
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="DisconnectEventArgs{TDisconnectInfo}"/> class.
    /// </summary>
    /// <param name="disconnectReason">The reason for the disconnect</param>
    public DisconnectEventArgs(DisconnectReason<TDisconnectInfo> disconnectReason)
    {
      this.DisconnectReason = disconnectReason ?? throw new ArgumentNullException(nameof(disconnectReason));
    }

    /// <summary>
    /// Provides information related to the reason why a Call (or its underlying Call leg(s)) is disconnected.
    /// Note: this should typically be surfaced as a reason text, and if <see cref="DisconnectReason{TDisconnectInfo}.Info"/> is not a default value,
    /// as an additional call protocol-specific details.
    /// Use this information for logging purposes.
    /// </summary>
    public DisconnectReason<TDisconnectInfo> DisconnectReason { get; }
  }
}

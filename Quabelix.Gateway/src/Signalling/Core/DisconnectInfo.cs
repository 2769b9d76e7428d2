/*
 * Carries an optional Teams termination code and subcode for a disconnect; each stays null when
 * not supplied.
 */
using Quabelix.Calling;

namespace Quabelix.Gateway.Signalling.Core
{
  public sealed class DisconnectInfo
  {
    public DisconnectInfo(int? teamsCallTerminationCode = null, int? teamsCallTerminationSubCode = null)
    {
      TeamsCallTerminationCode = teamsCallTerminationCode;
      TeamsCallTerminationSubCode = teamsCallTerminationSubCode;
    }

    public int? TeamsCallTerminationCode { get; }
    public int? TeamsCallTerminationSubCode { get; }
  }
}

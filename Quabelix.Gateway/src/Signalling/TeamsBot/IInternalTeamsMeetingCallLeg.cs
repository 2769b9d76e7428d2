/*
 * Extends the Teams meeting call leg with an Inactive event, Disconnect with a reason, and
 * disposal.
 */
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;

using System;

namespace Quabelix.Gateway.Signalling.TeamsBot
{
    public interface IInternalTeamsMeetingCallLeg : ITeamsMeetingCallLeg, IDisposable
    {
        event EventHandler<EventArgs> Inactive;

        void Disconnect(DisconnectReason<DisconnectInfo> disconnectReason);
    }
}

/*
 * Registers one Quabelix-to-Teams gateway call factory with the call control, under two protocol
 * pairs: Infinity gateway call to Teams meeting, and Infinity gateway call to Teams peer-to-peer
 * call. Constructing this twice against the same call control throws, because each pair may be
 * registered only once.
 */
using System;
using Quabelix.Gateway.Service;
using Quabelix.Gateway.Signalling.Core;
using Quabelix.Gateway.Signalling.Mcu;
using Quabelix.Gateway.Signalling.TeamsBot;

using static Quabelix.Gateway.Signalling.Core.CallProtocol;

namespace Quabelix.Gateway.Signalling
{
    public class ProtocolPairRegistrationService : AbstractService
    {
        public ProtocolPairRegistrationService(IGatewayCallControl callControl,
            IGatewayCallFactory<IMcuCallLeg, ITeamsMeetingCallLeg> quabelixToTeamsCallFactory)
        {
            callControl.RegisterCallFactoryForProtocolPair((QuabelixInfinityGatewayCall, TeamsMeeting).ToTuple(), quabelixToTeamsCallFactory);
            callControl.RegisterCallFactoryForProtocolPair((QuabelixInfinityGatewayCall, TeamsPeerToPeerCall).ToTuple(), quabelixToTeamsCallFactory);
        }
    }
}

/*
 * Signalling protocols; TeamsPeerToPeerCall follows TeamsMeeting as 0x2001, and the unit-test
 * values count up from 0x0010_0000.
 */
namespace Quabelix.Gateway.Signalling.Core
{
    public enum CallProtocol : int
    {
        QuabelixInfinityGatewayCall = 0x0000_1000,
        TeamsMeeting = 0x0000_2000,
        TeamsPeerToPeerCall,

        UnitTestProtocol1 = 0x0010_0000,
        UnitTestProtocol2,
        UnitTestProtocol3
    }
}

/*
 * Media protocols of call legs; the unit-test values count up from 0x0010_0000.
 */
namespace Quabelix.Gateway.Media.Pmx
{
    public enum MediaProtocol : int
    {
        PmxRtp = 0,
        PmxApp = 1,

        UnitTestProtocol1 = 0x0010_0000,
        UnitTestProtocol2,
        UnitTestProtocol3
    }
}

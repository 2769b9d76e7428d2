namespace Quabelix.Gateway.Signalling
{
    public enum CallProtocol
    {
        /// <summary>
        /// A Quabelix gateway call between a Teams user and a user on a Quabelix Conference node.
        /// 
        /// The protocol and proxy employed in the gateway call is an extension of SIP protocol
        /// to accomodate for Teams specific calling flows in a gateway call.
        /// </summary>
        QuabelixInfinityGatewayCall = 0x1000,

        /// <summary>
        /// A Teams conference.
        /// 
        /// The conference is a traditional Teams conference (a.k.a Teams meetupS) where users
        /// communicate using the same protocol and signalling (Teams protocol and ICE+SRTP for media stram).
        /// The call is propped up by Microsoft `media bot` component.
        /// </summary>
        TeamsMeeting = 0x2000,

        /// <summary>
        /// A Teams peer to peer call.
        /// 
        /// The call is a traditional Teams call and is quite similar to TeamsMeeting,
        /// but there are certain difference. One of which is you cannot differentiate the calls using URI,
        /// and the required MediaSession is negotiated via direct signalling.
        /// </summary>
        TeamsPeerToPeerCall = 0x2001,

        /// <summary>
        /// Used for unit testing
        /// </summary>
        UnitTestProtocol1 = 0x100000,

        /// <summary>
        /// Used for unit testing
        /// </summary>
        UnitTestProtocol2 = 0x100001,
        
        /// <summary>
        /// Used for unit testing
        /// </summary>
        UnitTestProtocol3 = 0x100002,
    }
}

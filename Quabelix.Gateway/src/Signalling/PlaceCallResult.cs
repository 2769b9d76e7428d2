using Quabelix.Gateway.Media.Pmx;
using Quabelix.Gateway.Signalling.Core;

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// What the callee leg returns from placing a call: its media protocol and the accepted media
    /// answer.
    /// </summary>
    public sealed class PlaceCallResult
    {
        public PlaceCallResult(MediaProtocol calleeMediaProtocol, MediaAnswer mediaAnswer)
        {
            CalleeMediaProtocol = calleeMediaProtocol;
            MediaAnswer = mediaAnswer;
        }

        public MediaProtocol CalleeMediaProtocol { get; }

        public MediaAnswer MediaAnswer { get; }
    }
}

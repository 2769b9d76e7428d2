using System;
using Quabelix.Gateway.Signalling.Mcu.Protocol;

namespace Quabelix.Gateway.Signalling.Mcu
{
    public sealed class IncomingCallEventArgs : EventArgs
    {
        /// <summary>
        /// Call is exposed as the public IApiCall, which hides the internal Ack and Events hooks
        /// from subscribers.
        /// </summary>
        public IncomingCallEventArgs
        (
            IApiCall call,
            IncomingCallData incomingCallData
        )
        {
            Call = call;
            IncomingCallData = incomingCallData;
        }

        public IApiCall Call { get; }
        public IncomingCallData IncomingCallData { get; }
    }
}

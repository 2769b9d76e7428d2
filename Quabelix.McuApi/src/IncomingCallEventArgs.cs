using System;
using Quabelix.McuApi.Protocol;

namespace Quabelix.McuApi
{
    public sealed class IncomingCallEventArgs : EventArgs
    {
        /// <summary>
        /// Call is exposed as the public IMcuCall, which hides the internal Ack and Events hooks
        /// from subscribers.
        /// </summary>
        public IncomingCallEventArgs
        (
            IMcuCall call,
            IncomingCallData incomingCallData
        )
        {
            Call = call;
            IncomingCallData = incomingCallData;
        }

        public IMcuCall Call { get; }
        public IncomingCallData IncomingCallData { get; }
    }
}

using System;

namespace Quabelix.Gateway.Media.Pmx
{
    public sealed class AppVideoKeyUnitRequestEventArgs :
        EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AppVideoKeyUnitRequestEventArgs"/> class.
        /// </summary>
        /// <param name="streamIdx">Index of the stream.</param>
        public AppVideoKeyUnitRequestEventArgs(int streamIdx) => StreamIdx = streamIdx;

        public int StreamIdx { get; }
    }
}

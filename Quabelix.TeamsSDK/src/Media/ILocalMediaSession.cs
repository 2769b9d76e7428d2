using Microsoft.Graph;
using Microsoft.Graph.Communications.Calls;
using Microsoft.Skype.Bots.Media;
using System;
using System.Collections.Generic;

namespace Quabelix.TeamsSDK.Media
{
    /// <inheritdoc />
    public interface ILocalMediaSession : IMediaSession, IDisposable
    {
        /// <summary>
        /// Gets the audio socket created for this call.
        /// </summary>
        IAudioSocket AudioSocket { get; }
        /// <summary>
        /// Gets the video sockets created for this call.
        /// </summary>
        IReadOnlyList<IVideoSocket> VideoSockets { get; }
        /// <summary>
        /// Gets the vbss socket created for this call.
        /// </summary>
        IVideoSocket VbssSocket { get; }
        /// <summary>
        /// Gets the data socket created for this call.
        /// </summary>
        IDataSocket DataSocket { get; }
    }
}

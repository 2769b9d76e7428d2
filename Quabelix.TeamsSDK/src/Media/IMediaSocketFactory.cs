using Microsoft.Skype.Bots.Media;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Quabelix.TeamsSDK.Media
{
    /// <summary>
    /// Factory for creating media sockets and media configuration.
    /// </summary>
    public interface IMediaSocketFactory
    {
        /// <summary>
        /// Creates an IAudioSocket instance.
        /// </summary>
        /// <param name="settings">The socket settings.</param>
        /// <returns>An IAudioSocket instance.</returns>
        IAudioSocket CreateAudioSocket(AudioSocketSettings settings);

        /// <summary>
        /// Creates an IVideoSocket instance.
        /// </summary>
        /// <param name="settings">The socket settings.</param>
        /// <returns>An IVideoSocket instance.</returns>
        IVideoSocket CreateVideoSocket(VideoSocketSettings settings);

        /// <summary>
        /// Creates an IDataSocket instance.
        /// </summary>
        /// <param name="settings">The socket settings.</param>
        /// <returns>An IDataSocket instance.</returns>
        IDataSocket CreateDataSocket(DataSocketSettings settings);

        /// <summary>
        /// Explains to the platform what media needs to be established and how and where to get it from.
        /// Get the Media Configuration from the Media Platform API object
        /// </summary>
        /// <param name="audioSocket">The audio socket.</param>
        /// <param name="videoSockets">The video sockets.</param>
        /// <param name="vbssSocket">The vbss socket.</param>
        /// <param name="dataSocket">The data socket.</param>
        /// <returns>A json object used to start establishing call media.</returns>
        JObject CreateMediaConfiguration(IAudioSocket audioSocket, IEnumerable<IVideoSocket> videoSockets, IVideoSocket vbssSocket, IDataSocket dataSocket);
    }
}

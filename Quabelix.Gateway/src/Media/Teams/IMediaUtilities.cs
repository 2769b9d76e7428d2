/*
 * Finds an H.264 video format by width, height and frame rate. It lists supported video formats,
 * with 1080p only when allowed, and supported VBSS formats.
 */
using System.Collections.Generic;

using Microsoft.Skype.Bots.Media;

using Quabelix.PmxSharp;

namespace Quabelix.Gateway.Media.Teams
{
    public interface IMediaUtilities
    {
        VideoFormat FindH264VideoFormat(int width, int height, VideoFrameRate frameRate);

        IList<VideoFormat> GetSupportedVideoFormats(bool allow1080p);
        IList<VideoFormat> GetSupportedVbssFormats();
    }
}

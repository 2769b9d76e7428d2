/*
 * Immutable settings for one media session: the session id, the count of video receive sockets,
 * limits on video and presentation send streams, and the video formats offered for sending. It
 * also derives a single-socket flag from the socket count.
 */
using System;

using System.Collections.Generic;

using Microsoft.Skype.Bots.Media;

namespace Quabelix.Gateway.Media.Teams
{
  public class CommunicationConfiguration
  {
    public CommunicationConfiguration(Guid mediaSessionId,
                                      int numVideoRecvSockets,
                                      int maxNumVideoSendStreams,
                                      int maxNumPresentationSendStreams,
                                      IList<VideoFormat> supportedSendVideoFormats,
                                      IList<VideoFormat> supportedSendVbssFormats)
    {
      MediaSessionId = mediaSessionId;
      NumVideoRecvSockets = numVideoRecvSockets;
      MaxNumVideoSendStreams = maxNumVideoSendStreams;
      MaxNumPresentationSendStreams = maxNumPresentationSendStreams;
      SupportedSendVideoFormats = supportedSendVideoFormats;
      SupportedSendVbssFormats = supportedSendVbssFormats;
    }

    public Guid MediaSessionId { get; }
    public int NumVideoRecvSockets { get; }
    public int MaxNumVideoSendStreams { get; }
    public int MaxNumPresentationSendStreams { get; }
    /// <summary>
    /// The lists are stored as passed, so later changes the caller makes to them show through these
    /// properties.
    /// </summary>
    public IList<VideoFormat> SupportedSendVideoFormats { get; }
    public IList<VideoFormat> SupportedSendVbssFormats { get; }

    /// <summary>
    /// True only for exactly one receive socket; zero sockets and two or more sockets both give
    /// false.
    /// </summary>
    public bool UseSingleVideoSocket => NumVideoRecvSockets == 1;
  }
}

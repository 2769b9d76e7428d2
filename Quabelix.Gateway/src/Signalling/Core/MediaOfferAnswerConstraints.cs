/*
 * Defines an offer and an answer and checks that the answer fits the offer. The offer holds upper
 * limits on video send, video receive and presentation send streams, plus 1080p and studio-sound
 * flags. The answer holds the chosen counts and a studio-sound flag.
 */
using Quabelix.Calling;
using Quabelix.Gateway.Media.Pmx;

namespace Quabelix.Gateway.Signalling.Core
{
  public sealed class MediaOffer
  {
    public MediaOffer(int maxVideoSendStreams, int maxVideoRecvStreams, int maxPresentationSendStreams, bool allow1080p, bool enableStudioSound)
    {
      MaxVideoSendStreams = maxVideoSendStreams;
      MaxVideoRecvStreams = maxVideoRecvStreams;
      MaxPresentationSendStreams = maxPresentationSendStreams;
      Allow1080p = allow1080p;
      EnableStudioSound = enableStudioSound;
    }

    public int MaxVideoSendStreams { get; }
    public int MaxVideoRecvStreams { get; }
    public int MaxPresentationSendStreams { get; }
    public bool Allow1080p { get; }
    public bool EnableStudioSound { get; }
  }

  public sealed class MediaAnswer
  {
    public MediaAnswer(int numVideoSendStreams, int numVideoRecvStreams, int numPresentationSendStreams, bool enableStudioSound)
    {
      this.NumVideoSendStreams = numVideoSendStreams;
      this.NumVideoRecvStreams = numVideoRecvStreams;
      this.NumPresentationSendStreams = numPresentationSendStreams;
      EnableStudioSound = enableStudioSound;
    }

    public int NumVideoSendStreams { get; }
    public int NumVideoRecvStreams { get; }
    public int NumPresentationSendStreams { get; }
    public bool EnableStudioSound { get; }
  }

  public class MediaOfferAnswerConstraints : ICallOfferAnswerConstraints<MediaOffer, MediaAnswer>
  {
    /// <summary>
    /// Accepts only when each of the three answer counts is at or below its matching offer limit.
    /// For example, an offer with at most 4 receive streams passes an answer of 4 and fails an
    /// answer of 5. Allow1080p and EnableStudioSound are not compared.
    /// </summary>
    public bool VerifyAnswer(MediaOffer mediaOffer, MediaAnswer mediaAnswer)
    {
      // Returns false at the first count that exceeds its limit; the remaining counts are not
      // checked.
      if (mediaAnswer.NumVideoSendStreams > mediaOffer.MaxVideoSendStreams)
      {
        return false;
      }

      if (mediaAnswer.NumVideoRecvStreams > mediaOffer.MaxVideoRecvStreams)
      {
        return false;
      }

      if (mediaAnswer.NumPresentationSendStreams > mediaOffer.MaxPresentationSendStreams)
      {
        return false;
      }

      return true;
    }
  }
}

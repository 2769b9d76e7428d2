/*
 * Creates offer/answer objects sized by output and simulcast input video stream counts, and
 * releases them.
 */
namespace Quabelix.Gateway.Signalling.Mcu
{
    public interface IOfferAnswerFactory
    {
        IOfferAnswer Create(int numOutputVideoStreams, int numInputVideoSimulcastStreams);

        void Release(IOfferAnswer offerAnswer);
    }
}

/*
 * Decides whether a call answer is acceptable for the offer it replies to.
 */
namespace Quabelix.Calling
{
    public interface ICallOfferAnswerConstraints<TCallOffer, TCallAnswer>
    {
        bool VerifyAnswer(TCallOffer callOffer, TCallAnswer callAnswer);
    }
}

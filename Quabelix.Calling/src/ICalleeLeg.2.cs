/*
 * Callee side of a call: given the caller's offer, it returns its media endpoint config and answer
 * together.
 */
namespace Quabelix.Calling
{
	using System.Threading.Tasks;

	public interface ICalleeLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer> : ICallLeg<TMediaEndpoint, TMediaEndpointConfig, TCallOffer, TCallAnswer>
	{
		Task<(TMediaEndpointConfig MediaEndpointConfig, TCallAnswer CallAnswer)> PlaceCallAsync(TCallOffer callOffer);
	}
}

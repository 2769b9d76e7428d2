namespace Quabelix.Gateway.Signalling
{
	using System.Threading.Tasks;

	/// <summary>
	/// Represents the information about the leg of the connection to the callee.
	/// </summary>
	public interface ICalleeLeg : ICallLeg
	{
		/// <summary>
		/// Invoked by the <see cref="GatewayCallConnector" /> to instruct the callee to place the call.
		/// <para />
		/// The callee should store the offer in any preliminary state/database before placing the call.
		/// </summary>
		/// <param name="mediaOffer">media offer is sender media connection information</param>
		Task<PlaceCallResult> PlaceCallAsync(MediaOffer mediaOffer);
	}
}

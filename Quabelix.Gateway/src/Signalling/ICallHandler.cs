namespace Quabelix.Gateway.Signalling
{
	using System.Threading.Tasks;

	using Quabelix.Gateway.Signalling.Core;

	/// <summary>
	/// Used when invoking call operations.
	/// </summary>
	public interface ICallHandler
	{
		/// <summary>
		/// Invokes a look-up operation for the given target address.
		/// </summary>
		/// <param name="targetProtocol">protocol address</param>
		/// <param name="targetAddress">target address</param>
		Task<bool> LookupCallTargetAddressAsync(CallProtocol targetProtocol, string targetAddress);

		/// <summary>
		/// Invokes a create operation on a new <see cref="ICalleeLeg" />.
		/// </summary>
		/// <param name="callInfo">call information</param>
		Task<ICalleeLeg> CreateCallLegForTargetAddressAsync(CallInfo callInfo);
	}
}

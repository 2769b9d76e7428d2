/*
 * Per-protocol handler that the router dispatches to. It checks whether a target address exists
 * and creates the callee leg for a call info.
 */
using System;
using System.Threading.Tasks;

namespace Quabelix.Calling
{
    public interface ICallProtocolHandler<TCalleeLeg, TCallProtocol, TCallInfo>
        where TCallProtocol : Enum
        where TCallInfo : ICallInfo<TCallProtocol>
    {
        Task<bool> LookupCallTargetAddressAsync(TCallProtocol targetProtocol, string targetAddress);

        Task<TCalleeLeg> CreateCallLegForTargetAddressAsync(TCallInfo callInfo);
    }
}

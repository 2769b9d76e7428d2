/*
 * Immutable description of a call between two ends. It holds the protocol and address at each end,
 * the caller's display name and trust flag, and a correlation context.
 */
using Quabelix.Calling;

namespace Quabelix.Gateway.Signalling.Core
{
  public sealed class CallInfo : Quabelix.Calling.ICallInfo<CallProtocol>
  {
    public CallInfo(CallProtocol sourceProtocol,
                    string sourceAddress,
                    string sourceDisplayName,
                    bool sourceIsTrusted,
                    CallProtocol targetProtocol,
                    string targetAddress,
                    CorrelationContext correlationContext = null)
    {
      SourceProtocol = sourceProtocol;
      SourceAddress = sourceAddress;
      SourceDisplayName = sourceDisplayName;
      SourceIsTrusted = sourceIsTrusted;
      TargetProtocol = targetProtocol;
      TargetAddress = targetAddress;
      // If no context is passed, the call gets a fresh CorrelationContext, so this property is
      // never null.
      CorrelationContext = correlationContext ?? new CorrelationContext();
    }

    public CallProtocol SourceProtocol { get; }
    public string SourceAddress { get; }
    public string SourceDisplayName { get; }
    public bool SourceIsTrusted { get; }
    public CallProtocol TargetProtocol { get; }
    public string TargetAddress { get; }
    public CorrelationContext CorrelationContext { get; }
  }
}

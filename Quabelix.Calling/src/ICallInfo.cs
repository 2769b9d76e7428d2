/*
 * Describes a requested call: the protocol and address of both source and target, plus a
 * correlation context. Protocols must be enum types.
 */
using System;

namespace Quabelix.Calling
{
    public interface ICallInfo<TCallProtocol>
        where TCallProtocol : Enum
    {
        TCallProtocol SourceProtocol { get; }

        string SourceAddress { get; }

        TCallProtocol TargetProtocol { get; }

        string TargetAddress { get; }

        CorrelationContext CorrelationContext { get; }
    }
}

namespace Quabelix.Gateway.Signalling
{
    /// <summary>
    /// Represents information about source endpoint and target endpoint of a pending call.
    /// </summary>
    public sealed class CallInfo
    {
        /// <summary>
        /// Creates a new instance of object containing information about a call between
        /// a source and a target endpoints.
        /// </summary>
        /// <param name="sourceProtocol">Source endpoint protocol.</param>
        /// <param name="sourceAddress">Source endpoint address.</param>
        /// <param name="sourceDisplayName">Source endpoint's display name including the role.</param>
        /// <param name="sourceIsTrusted">Determines whether the source endpoint should be trusted.</param>
        /// <param name="targetProtocol">Target endpoint protocol.</param>
        /// <param name="targetAddress">Target endpoint address.</param>
        /// <param name="correlationContext">The correlation context; if none is provided, a new one will be created.</param>
        public CallInfo(CallProtocol sourceProtocol, string sourceAddress, string sourceDisplayName, bool sourceIsTrusted, CallProtocol targetProtocol, string targetAddress, CorrelationContext correlationContext = null)
        {
            SourceProtocol = sourceProtocol;
            // The addresses and display name are stored as given, with no null or format
            // validation.
            SourceAddress = sourceAddress;
            SourceDisplayName = sourceDisplayName;
            // The value is stored exactly as the caller supplied it; this class does no check of
            // its own.
            SourceIsTrusted = sourceIsTrusted;
            TargetProtocol = targetProtocol;
            TargetAddress = targetAddress;
            // Every CallInfo ends up with a context, so consumers can log CorrelationContext
            // without a null check. When none is passed, a fresh random primary ID starts a new
            // trace chain.
            CorrelationContext = correlationContext ?? new CorrelationContext();
        }

        /// <summary>
        /// Source endpoint protocol.
        /// </summary>
        public CallProtocol SourceProtocol { get; }

        /// <summary>
        /// Source endpoint address.
        /// </summary>
        public string SourceAddress { get; }

        /// <summary>
        /// Source endpoint's display name including the role.
        /// </summary>        
        public string SourceDisplayName { get; }

        /// <summary>
        /// Determines whether the source endpoint should be trusted.
        /// </summary>
        public bool SourceIsTrusted { get; }

        /// <summary>
        /// Target endpoint protocol.
        /// </summary>
        public CallProtocol TargetProtocol { get; }

        /// <summary>
        /// Target endpoint address.
        /// </summary>
        public string TargetAddress { get; }

        /// <summary>
        /// The correlation context for the call.
        /// </summary>
        public CorrelationContext CorrelationContext { get; }
    }
}

using System.Runtime.Serialization;

namespace Quabelix.Gateway.Signalling.Mcu.Protocol
{
    /// <summary>
    /// Reply body for every MCU request; Result is null for acks, events and failures.
    /// </summary>
    [DataContract]
    public sealed class CallingResult
    {
        public CallingResult(bool succeeded, object result, string version)
        {
            Succeeded = succeeded;
            Result = result;
            Version = version;
        }

        /// <summary>
        /// Getter-only properties are set only through the constructor; this type is only ever
        /// written out, never read in.
        /// </summary>
        [DataMember(Name = "succeeded")]
        public bool Succeeded { get; }

        [DataMember(Name = "result")]
        public object Result { get; }

        [DataMember(Name = "version")]
        public string Version { get; }
    }
}

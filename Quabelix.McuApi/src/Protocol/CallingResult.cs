/*
 * Data-contract envelope with read-only properties for a success flag, a typed result and a
 * version string, serialized under the names succeeded, result and version.
 */
using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class CallingResult<TResult>
    {
        public CallingResult (bool succeeded, TResult result, string version)
        {
            Succeeded = succeeded;
            Result = result;
            Version = version;
        }

        [DataMember (Name = "succeeded")]
        public bool Succeeded { get; }

        [DataMember (Name = "result")]
        public TResult Result { get; }

        [DataMember (Name = "version")]
        public string Version { get; }
    }
}

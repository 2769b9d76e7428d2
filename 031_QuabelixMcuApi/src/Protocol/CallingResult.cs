using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    [DataContract]
    public sealed class CallingResult
    {
        public CallingResult (bool succeeded, object result, string version)
        {
            Succeeded = succeeded;
            Result = result;
            Version = version;
        }

        [DataMember (Name = "succeeded")]
        public bool Succeeded { get; }

        [DataMember (Name = "result")]
        public object Result { get; }

        [DataMember (Name = "version")]
        public string Version { get; }
    }
}

using System.Runtime.Serialization;

namespace Quabelix.McuApi.Protocol
{
    /// <summary>
    /// Wrapper for an MCU reply: a status string plus a typed result.
    /// </summary>
    [DataContract]
    public sealed class ApiResponse<TResult>
    {
        public ApiResponse(string status, TResult result)
        {
            Status = status;
            Result = result;
        }

        private ApiResponse()
        {
        }

        [DataMember(Name = "status")]
        public string Status { get; private set; }

        [DataMember(Name = "result")]
        public TResult Result { get; private set; }
    }
}

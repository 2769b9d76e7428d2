// Stand-in support (stubs/): the answer a stand-in's handler gives to one request.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Quabelix.Stubs.LoopbackHttp
{
    public sealed class StubResponse
    {
        public StubResponse(int status, string contentType, byte[] body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }

        public int Status { get; }

        public string ContentType { get; }

        public byte[] Body { get; }

        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        /// <summary>Run once the response is written: what the stand-in does after it has answered.</summary>
        public Action Sent { get; set; }

        public static StubResponse Json(int status, JToken json) => new StubResponse(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)));

        public static StubResponse Text(int status, string text) => new StubResponse(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
    }
}

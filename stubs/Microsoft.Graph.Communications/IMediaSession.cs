// Stand-in for the Graph communications SDK's media session contract: what a call is joined with.
using System;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph.Communications.Calls
{
    public interface IMediaSession : IDisposable
    {
        Guid MediaSessionId { get; }

        Modality[] Modalities { get; }

        JObject GetMediaConfiguration();
    }
}

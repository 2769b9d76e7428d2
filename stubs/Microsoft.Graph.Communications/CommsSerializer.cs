// Stand-in for the communications SDK's serializer: resources to JSON, the way the Graph stand-in
// writes them, optionally indented.
using Newtonsoft.Json;

namespace Microsoft.Graph.Communications.Core.Serialization
{
    public class CommsSerializer
    {
        private readonly Formatting formatting;

        public CommsSerializer(bool pretty = false) => formatting = pretty ? Formatting.Indented : Formatting.None;

        public string SerializeObject(object value) => JsonConvert.SerializeObject(value, formatting, Microsoft.Graph.Serializer.Settings);
    }
}

// Stand-in support (stubs/): one HTTP request as a stand-in's handler sees it.
using System;
using System.Collections.Generic;
using System.Text;

namespace Quabelix.Stubs.LoopbackHttp
{
    public sealed class StubRequest
    {
        public StubRequest(string method, string target, IDictionary<string, string> headers, byte[] body)
        {
            Method = method;
            int question = target.IndexOf('?');
            Path = Uri.UnescapeDataString(question < 0 ? target : target.Substring(0, question));
            Query = ParseForm(question < 0 ? string.Empty : target.Substring(question + 1));
            Headers = headers;
            Body = body;
        }

        public string Method { get; }

        public string Path { get; }

        public IDictionary<string, string> Query { get; }

        public IDictionary<string, string> Headers { get; }

        public byte[] Body { get; }

        public string Header(string name) => Headers.TryGetValue(name, out string value) ? value : null;

        public string QueryValue(string name) => Query.TryGetValue(name, out string value) ? value : null;

        /// <summary>Parses name=value pairs joined by &amp;, as in a query or a form body.</summary>
        public static IDictionary<string, string> ParseForm(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = equals < 0 ? pair : pair.Substring(0, equals);
                string value = equals < 0 ? string.Empty : pair.Substring(equals + 1);
                values[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }

            return values;
        }

        public string BodyText => Encoding.UTF8.GetString(Body);
    }
}

// Stand-in support (stubs/): command-line handling shared by the stand-in programs: --name value
// options, and running until the process is ended.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quabelix.Stubs.LoopbackHttp
{
    public static class StubHost
    {
        public static IDictionary<string, List<string>> ParseOptions(string[] args)
        {
            var options = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.TryGetValue(args[i].TrimStart('-'), out List<string> values))
                {
                    options[args[i].TrimStart('-')] = values = new List<string>();
                }

                values.Add(args[i + 1]);
            }

            return options;
        }

        public static string Option(this IDictionary<string, List<string>> options, string name, string defaultValue)
            => options.TryGetValue(name, out List<string> values) ? values[values.Count - 1] : defaultValue;

        public static void RunUntilEnded(string description, Uri baseUri)
        {
            Console.WriteLine($"{description} listening on {baseUri}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

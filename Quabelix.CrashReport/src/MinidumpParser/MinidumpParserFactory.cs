/*
 * Creates a new MinidumpParser reading the given stream, one per call.
 */
using System.IO;

namespace Quabelix.MinidumpParser
{
    public class MinidumpParserFactory : IMinidumpParserFactory
    {
        public IMinidumpParser Create(Stream stream)
        {
            return new MinidumpParser(stream);
        }
    }
}

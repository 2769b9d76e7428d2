/*
 * Declares how a minidump parser is made for a given stream.
 */
using System.IO;

namespace Quabelix.MinidumpParser
{
    public interface IMinidumpParserFactory
    {
        IMinidumpParser Create(Stream stream);
    }
}

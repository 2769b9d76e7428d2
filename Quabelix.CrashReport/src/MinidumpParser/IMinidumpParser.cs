using System.Collections.Generic;
using Quabelix.MinidumpParser.Models;

namespace Quabelix.MinidumpParser
{
    public interface IMinidumpParser
    {
        /// <summary>
        /// Reads the exception code, the stack trace and the stack references of the thread that raised the exception.
        /// </summary>
        (string Code, IReadOnlyList<StackFrame> StackTrace, IReadOnlyList<StackReference> StackReferences) ReadMinidump();
    }
}

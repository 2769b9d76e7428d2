/*
 * Contract for writing exceptions, optionally as fatal or to a given file name.
 */
using System;

namespace Quabelix.CrashReport
{
    public interface IExceptionDumper
    {
        void DumpFatalException(string message, Exception ex);
        void DumpException(string message, Exception ex);
        void DumpException(string message, Exception ex, String filename);
    }
}

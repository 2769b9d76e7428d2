using System;
using System.Diagnostics.CodeAnalysis;

namespace Quabelix.Logging.Gst
{
    /// <summary>
    /// An interface representing a GST log handler
    /// </summary>
    public interface ILogHandler : IDisposable
    {
        /// <summary>
        /// Gets the path to the pipe device which receives log lines.
        /// </summary>
        string PipeDevicePath { get; }
    }
}

using Quabelix.IO;
using System.Diagnostics.CodeAnalysis;

namespace Quabelix.Logging.Gst
{
    /// <summary>
    /// GStreamer log handler factory.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LogHandlerFactory : ILogHandlerFactory
    {
        private readonly INamedPipeMessageReaderFactory pipeReaderFactory;
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// Creates a new instance of <see cref="LogHandlerFactory"/>.
        /// <param name="pipeReaderFactory">The named pipe message reader factory.</param>
        /// <param name="loggerFactory">The logger factory.</param>
        /// </summary>
        public LogHandlerFactory(INamedPipeMessageReaderFactory pipeReaderFactory, ILoggerFactory loggerFactory)
        {
            this.pipeReaderFactory = pipeReaderFactory;
            this.loggerFactory = loggerFactory;
        }

        /// <inheritdoc />
        public ILogHandler Create() => new LogHandler(pipeReaderFactory, loggerFactory);
    }
}

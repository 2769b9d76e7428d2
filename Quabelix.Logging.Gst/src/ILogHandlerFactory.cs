namespace Quabelix.Logging.Gst
{
    /// <summary>
    /// An interface representing a factory for creating <see cref="ILogHandler" /> instances.
    /// </summary>
    public interface ILogHandlerFactory
    {
        /// <summary>
        /// Creates a new instance of <see cref="ILogHandler" />.
        /// </summary>
        /// <returns>Returns a new instance of <see cref="ILogHandler"/>.</returns>
        ILogHandler Create();
    }
}

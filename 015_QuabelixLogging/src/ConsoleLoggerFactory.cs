namespace Quabelix.Logging
{
    /// <summary>
    /// Factory class for <see cref="ConsoleLogger" /> objects
    /// </summary>
    public class ConsoleLoggerFactory : AbstractLoggerFactory
    {
        /// <inheritdoc />
        public override ILogger Create(string name) => new ConsoleLogger(name);
    }
}

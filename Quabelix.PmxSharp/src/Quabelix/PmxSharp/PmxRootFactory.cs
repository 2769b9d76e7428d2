/*
 * Builds PmxRoot instances, each with a new native root and a logger that the configured
 * ILoggerFactory creates for the PmxRoot type.
 */
using Quabelix.Logging;

namespace Quabelix.PmxSharp
{
    /// <inheritdoc cref="Quabelix.PmxSharp.IPmxRootFactory"/>
    public class PmxRootFactory : IPmxRootFactory
    {
        private readonly ILoggerFactory loggerFactory;

        /// <summary>
        /// The parameterless constructor below forwards NullLoggerFactory.Instance here.
        /// </summary>
        public PmxRootFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
        }

        ///<inheritdoc cref="Quabelix.PmxSharp.IPmxRootFactory"/>
        public PmxRootFactory()
            : this(NullLoggerFactory.Instance)
        { }

        ///<inheritdoc cref="Quabelix.PmxSharp.IPmxRootFactory"/>
        public IPmxRoot Create() => new PmxRoot(this.loggerFactory.Create(typeof(PmxRoot)));
    }
}

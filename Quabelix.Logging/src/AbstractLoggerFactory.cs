/*
 * Subclasses supply only name-based creation; type-based creation derives the name from the type.
 */
using System;
namespace Quabelix.Logging
{
    public abstract class AbstractLoggerFactory : ILoggerFactory
    {
        public abstract ILogger Create(String name);

        public ILogger Create(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            // For typeof(String) this passes "System.String".
            return Create(type.FullName);
        }
    }
}

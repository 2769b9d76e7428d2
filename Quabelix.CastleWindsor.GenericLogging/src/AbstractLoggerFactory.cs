/*
 * Base for logger factories: subclasses implement only name-based creation, and type-based
 * creation passes the type's full name to it.
 */
using System;

namespace Quabelix.CastleWindsor.GenericLogging
{
    public abstract class AbstractLoggerFactory<TLogger> : ILoggerFactory<TLogger> where TLogger : class
    {
        public abstract TLogger Create(string name);

        public TLogger Create(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            // For example, type App.Services.Mailer gets a logger named "App.Services.Mailer".
            return Create(type.FullName);
        }
    }
}

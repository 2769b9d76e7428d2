/*
 * Contract for creating loggers, either by a name or by a type.
 */
using System;

namespace Quabelix.CastleWindsor.GenericLogging
{
    public interface ILoggerFactory<TLogger> where TLogger : class
    {
        TLogger Create(Type type);
        TLogger Create(string name);
    }
}

/*
 * Contract for obtaining loggers either by a type or by a name string.
 */
using System;
namespace Quabelix.Logging
{
    public interface ILoggerFactory
    {
        ILogger Create(Type type);

        ILogger Create(String name);
    }
}

/*
 * Stores properties in insertion order but discards the message, exception and logger name, and
 * Write outputs nothing; every builder method returns this same instance for chaining.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Quabelix.Logging
{
    public class NullLoggingOperation : ILoggingOperation
    {
        private readonly OrderedDictionary properties = new OrderedDictionary();

        public object this[object key]
        {
            get
            {
                // A missing key reads as null rather than throwing.
                return properties[key];
            }
            set
            {
                properties[key] = value;
            }
        }

        public ILoggingOperation Add(object propertyName, object propertyValue)
        {
            // Add throws if the key already exists, e.g. Add("id",1) then Add("id",2) fails,
            // whereas Set overwrites.
            properties.Add(propertyName, propertyValue);
            return this;
        }

        public ILoggingOperation Exception(Exception exception)
        {
            return this;
        }

        public ILoggingOperation LoggerName(String loggerName)
        {
            return this;
        }

        public ILoggingOperation Message(String message, params Object[] parameters)
        {
            return this;
        }

        public ILoggingOperation Set(object propertyName, object propertyValue)
        {
            // Going through the indexer adds a new key or replaces an existing value without
            // error.
            this[propertyName] = propertyValue;
            return this;
        }

        public void Write([CallerMemberName] String callerMemberName = null, [CallerFilePath] String callerFilePath = null, [CallerLineNumber] int callerLineNumber = 0)
        {
            // Do nothing
        }
    }
}

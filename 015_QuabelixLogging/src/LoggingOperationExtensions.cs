using System;
using System.Collections.Generic;

namespace Quabelix.Logging
{
    /// <summary>
    /// Logging operation extensions class.
    /// </summary>
    public static class LoggingOperationExtensions
    {
        /// <summary>
        /// Add a property to the log operation with the specified key-value pair.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="property">The property key-value pair</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, KeyValuePair<object, object> property)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            return loggingOperation.Add(property.Key, property.Value);
        }

        /// <summary>
        /// Add a property to the log operation with the specified key-value tuple.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="property">The property key-value tuple</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, (object Key, object Value) property)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            return loggingOperation.Add(property.Key, property.Value);
        }

        /// <summary>
        /// Add properties to the log operation with the specified key-value pairs.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="properties">The properties key-value pairs</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, IEnumerable<KeyValuePair<object, object>> properties)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            if (properties == null) { throw new ArgumentNullException(nameof(properties)); }
            foreach (var prop in properties)
            {
                loggingOperation.Add(prop.Key, prop.Value);
            }
            return loggingOperation;
        }

        /// <summary>
        /// Add properties to the log operation with the specified key-value tuples.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="properties">The properties key-value tuples</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, IEnumerable<(object Key, object Value)> properties)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            if (properties == null) { throw new ArgumentNullException(nameof(properties)); }
            foreach (var prop in properties)
            {
                var (key, val) = prop;
                loggingOperation.Add(key, val);
            }
            return loggingOperation;
        }


        /// <summary>
        /// Sets a property on the log operation with the specified key-value pair.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="property">The property key-value pair</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, KeyValuePair<object, object> property)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            return loggingOperation.Set(property.Key, property.Value);
        }

        /// <summary>
        /// Sets a property on the log operation with the specified key-value tuple.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="property">The property key-value tuple</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, (object Key, object Value) property)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            return loggingOperation.Set(property.Key, property.Value);
        }

        /// <summary>
        /// Sets properties on the log operation with the specified key-value pairs.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="properties">The properties key-value pairs</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, IEnumerable<KeyValuePair<object, object>> properties)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            if (properties == null) { throw new ArgumentNullException(nameof(properties)); }
            foreach (var prop in properties)
            {
                loggingOperation.Set(prop.Key, prop.Value);
            }
            return loggingOperation;
        }

        /// <summary>
        /// Sets properties on the log operation with the specified key-value tuples.
        /// </summary>
        /// <param name="loggingOperation">The logging operation to extend</param>
        /// <param name="properties">The properties key-value tuples</param>
        /// <returns>The same logging operation</returns>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, IEnumerable<(object Key, object Value)> properties)
        {
            if (loggingOperation == null) { throw new ArgumentNullException(nameof(loggingOperation)); }
            if (properties == null) { throw new ArgumentNullException(nameof(properties)); }
            foreach (var prop in properties)
            {
                var (key, val) = prop;
                loggingOperation.Set(key, val);
            }
            return loggingOperation;
        }
    }
}

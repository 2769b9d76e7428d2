/*
 * Adds convenience overloads to ILoggingOperation's Add and Set that accept a single property or a
 * sequence of properties, as either KeyValuePair or value tuple. Each overload checks its
 * arguments for null and forwards every pair to the interface's own two-argument Add or Set, so
 * any naming rules and the meaning of Add versus Set come from that implementation.
 * Single-property overloads return what the forwarded call returns; sequence overloads return the
 * operation they were given.
 */
using System;
using System.Collections.Generic;

namespace Quabelix.Logging
{
    public static class LoggingOperationExtensions
    {
        /// <summary>
        /// The pair is a struct and cannot be null, so only the operation is checked; a null key or
        /// value passes through unchanged.
        /// </summary>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, KeyValuePair<object, object> property)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            return loggingOperation.Add(
                propertyName: property.Key,
                propertyValue: property.Value);
        }

        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, (object Key, object Value) property)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            return loggingOperation.Add(
                propertyName: property.Key,
                propertyValue: property.Value);
        }

        /// <summary>
        /// The sequence is enumerated once; an empty one leaves the operation untouched.
        /// </summary>
        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, IEnumerable<KeyValuePair<object, object>> properties)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            if (properties == null)
            {
                throw new ArgumentNullException(paramName: nameof(properties));
            }

            foreach (var property in properties)
            {
                // The return value of each call is discarded, so chaining continues on the
                // original operation rather than on anything the call returns.
                loggingOperation.Add(
                    propertyName: property.Key,
                    propertyValue: property.Value);
            }

            return loggingOperation;
        }

        public static ILoggingOperation Add(this ILoggingOperation loggingOperation, IEnumerable<(object Key, object Value)> properties)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            if (properties == null)
            {
                throw new ArgumentNullException(paramName: nameof(properties));
            }

            // Deconstruction binds the tuple elements by position, whatever element names the
            // caller used.
            foreach (var (propertyName, propertyValue) in properties)
            {
                loggingOperation.Add(
                    propertyName: propertyName,
                    propertyValue: propertyValue);
            }

            return loggingOperation;
        }

        /// <summary>
        /// Same forwarding as the single-pair Add, but to Set.
        /// </summary>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, KeyValuePair<object, object> property)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            return loggingOperation.Set(
                propertyName: property.Key,
                propertyValue: property.Value);
        }

        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, (object Key, object Value) property)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            return loggingOperation.Set(
                propertyName: property.Key,
                propertyValue: property.Value);
        }

        /// <summary>
        /// Pairs are applied in enumeration order, so with duplicate keys the underlying Set sees
        /// the later value last.
        /// </summary>
        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, IEnumerable<KeyValuePair<object, object>> properties)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            if (properties == null)
            {
                throw new ArgumentNullException(paramName: nameof(properties));
            }

            foreach (var property in properties)
            {
                loggingOperation.Set(
                    propertyName: property.Key,
                    propertyValue: property.Value);
            }

            // E.g. pairs (a,1),(b,2) produce Set(a,1) then Set(b,2), and then this same operation
            // is returned.
            return loggingOperation;
        }

        public static ILoggingOperation Set(this ILoggingOperation loggingOperation, IEnumerable<(object Key, object Value)> properties)
        {
            if (loggingOperation == null)
            {
                throw new ArgumentNullException(paramName: nameof(loggingOperation));
            }

            if (properties == null)
            {
                throw new ArgumentNullException(paramName: nameof(properties));
            }

            // Elements are value tuples and cannot be null, but null keys or values inside them
            // are still forwarded.
            foreach (var (propertyName, propertyValue) in properties)
            {
                loggingOperation.Set(
                    propertyName: propertyName,
                    propertyValue: propertyValue);
            }

            return loggingOperation;
        }
    }
}

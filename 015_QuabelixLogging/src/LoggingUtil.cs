using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;


namespace Quabelix.Logging
{
    /// <summary>
    /// Utility class dedicated to logging that provides helper functions for logging.
    /// </summary>
    public static class LoggingUtil
    {
        private const string DefaultIndentStr = "    ";
        private static readonly Regex NewlineRegex;
        static LoggingUtil()
        {
            NewlineRegex = new Regex("(\r\n|\n\r|\r|\n)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Gets a log representation of the <i>list</i> specified <paramref name="collection"/> where each entry of the <i>list</i> is on its own line.
        /// </summary>
        /// <typeparam name="T">The type of the items in the collection</typeparam>
        /// <param name="collection">The collection to get log statement representation of</param>
        /// <param name="indentStr">The string to use for indent new multiline code blocks</param>
        /// <param name="useNewlineSeparator">If set to <c>true</c> each item is placed on its own line separated by newline<br>If set to <c>false</c> each item is placed on separate line against context, i.e. not items are subjected to multiline, only the full set of items</param>
        /// <param name="toString">An optional function to get the string representation of each item in the collection</param>
        /// <returns>The log representation of the collection</returns>
        public static string GetCollectionLogString<T>(List<T> collection, string indentStr = DefaultIndentStr, bool useNewlineSeparator = true, Func<T, string> toString = null) => GetCollectionLogString(collection as IReadOnlyCollection<T>, indentStr, useNewlineSeparator, toString);


        /// <summary>
        /// Gets a log representation of the <i>list</i> specified <paramref name="collection"/> where each entry of the <i>list</i> is on its own line.
        /// </summary>
        /// <typeparam name="T">The type of the items in the collection</typeparam>
        /// <param name="collection">The collection to get log statement representation of</param>
        /// <param name="indentStr">The string to use for indent new multiline code blocks</param>
        /// <param name="useNewlineSeparator">If set to <c>true</c> each item is placed on its own line separated by newline<br>If set to <c>false</c> each item is placed on separate line against context, i.e. not items are subjected to multiline, only the full set of items</param>
        /// <param name="toString">An optional function to get the string representation of each item in the collection</param>
        /// <returns>The log representation of the collection</returns>
        public static string GetCollectionLogString<T>(Collection<T> collection, string indentStr = DefaultIndentStr, bool useNewlineSeparator = true, Func<T, string> toString = null) => GetCollectionLogString(collection as IReadOnlyCollection<T>, indentStr, useNewlineSeparator, toString);


        /// <summary>
        /// Gets a log representation of the <i>array</i> specified <paramref name="collection"/> where each entry of the <i>array</i> is on its own line.
        /// </summary>
        /// <typeparam name="T">The type of the items in the collection</typeparam>
        /// <param name="collection">The collection to get log statement representation of</param>
        /// <param name="indentStr">The string to use for indent new multiline code blocks</param>
        /// <param name="useNewlineSeparator">If set to <c>true</c> each item is placed on its own line separated by newline<br>If set to <c>false</c> each item is placed on separate line against context, i.e. not items are subjected to multiline, only the full set of items</param>
        /// <param name="toString">An optional function to get the string representation of each item in the collection</param>
        /// <returns>The log representation of the collection</returns>
        public static string GetCollectionLogString<T>(T[] collection, string indentStr = DefaultIndentStr, bool useNewlineSeparator = true, Func<T, string> toString = null) => GetCollectionLogString(collection as IReadOnlyCollection<T>, indentStr, useNewlineSeparator, toString);


        /// <summary>
        /// Gets a log representation of the <see cref="ICollection{T}"/> specified <paramref name="collection"/> where each entry of the collection is on its own line.
        /// </summary>
        /// <typeparam name="T">The type of the items in the collection</typeparam>
        /// <param name="collection">The collection to get log statement representation of</param>
        /// <param name="indentStr">The string to use for indent new multiline code blocks</param>
        /// <param name="useNewlineSeparator">If set to <c>true</c> each item is placed on its own line separated by newline<br>If set to <c>false</c> each item is placed on separate line against context, i.e. not items are subjected to multiline, only the full set of items</param>
        /// <param name="toString">An optional function to get the string representation of each item in the collection</param>
        /// <returns>The log representation of the collection</returns>
        public static string GetCollectionLogString<T>(ICollection<T> collection, string indentStr = DefaultIndentStr, bool useNewlineSeparator = true, Func<T, string> toString = null)
        {
            if (collection == null) { throw new ArgumentNullException(nameof(collection)); }
            if (indentStr == null) { throw new ArgumentNullException(nameof(indentStr)); }
            if (toString == null) { toString = x => Convert.ToString(x, CultureInfo.InvariantCulture); }

            switch (collection.Count)
            {
                case 0:
                    return "[]";
                case 1:
                    return string.Format(CultureInfo.InvariantCulture, "[{0}]", NewlineRegex.Replace(toString(collection.Single()), Environment.NewLine));
                    // default follows below this switch-case statment
            }

            var newlineIndentStr = Environment.NewLine + indentStr;
            var newlineSeparator = useNewlineSeparator ? "," + newlineIndentStr : ", ";

            return string.Format(CultureInfo.InvariantCulture,
                "[{0}{1}{2}]",
                useNewlineSeparator ? newlineIndentStr : string.Empty,
                string.Join(newlineSeparator, collection.Select(item => NewlineRegex.Replace(toString(item), newlineIndentStr))),
                useNewlineSeparator ? Environment.NewLine : string.Empty
            );
        }

        /// <summary>
        /// Gets a log representation of the <see cref="IReadOnlyCollection{T}"/> specified <paramref name="collection"/> where each entry of the collection is on its own line.
        /// </summary>
        /// <typeparam name="T">The type of the items in the collection</typeparam>
        /// <param name="collection">The collection to get log statement representation of</param>
        /// <param name="indentStr">The string to use for indent new multiline code blocks</param>
        /// <param name="useNewlineSeparator">If set to <c>true</c> each item is placed on its own line separated by newline<br>If set to <c>false</c> each item is placed on separate line against context, i.e. not items are subjected to multiline, only the full set of items</param>
        /// <param name="toString">An optional function to get the string representation of each item in the collection</param>
        /// <returns>The log representation of the collection</returns>
        public static string GetCollectionLogString<T>(IReadOnlyCollection<T> collection, string indentStr = DefaultIndentStr, bool useNewlineSeparator = true, Func<T, string> toString = null)
        {
            if (collection == null) { throw new ArgumentNullException(nameof(collection)); }
            if (indentStr == null) { throw new ArgumentNullException(nameof(indentStr)); }
            if (toString == null) { toString = x => Convert.ToString(x, CultureInfo.InvariantCulture); }

            switch (collection.Count)
            {
                case 0:
                    return "[]";
                case 1:
                    return string.Format(CultureInfo.InvariantCulture, "[{0}]", NewlineRegex.Replace(toString(collection.Single()), Environment.NewLine));
                    // default follows below this switch-case statment
            }

            var newlineIndentStr = Environment.NewLine + indentStr;
            var newlineSeparator = useNewlineSeparator ? "," + newlineIndentStr : ", ";

            return string.Format(CultureInfo.InvariantCulture,
                "[{0}{1}{2}]",
                useNewlineSeparator ? newlineIndentStr : string.Empty,
                string.Join(newlineSeparator, collection.Select(item => NewlineRegex.Replace(toString(item), newlineIndentStr))),
                useNewlineSeparator ? Environment.NewLine : string.Empty
            );
        }
    }
}

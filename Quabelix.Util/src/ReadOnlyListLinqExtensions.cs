/*
 * Reimplements positional LINQ operators for IReadOnlyList<T> using only Count and the indexer,
 * without enumerating. Every method throws ArgumentNullException on a null list. The OrDefault
 * variants return default(T) on an empty list or an out-of-range index where their counterparts
 * throw.
 */
using System;
using System.Collections.Generic;

namespace Quabelix.Util
{
    /// <summary>
    /// Extension method set to use classic LINQ methods on <see cref="IReadOnlyList{T}" />.
    /// We cannot use LINQ methods on <see cref="IReadOnlyList{T}" /> since in our project
    /// Newtonsoft.Json has very outdated version and their code will break.
    /// https://github.com/JamesNK/Newtonsoft.Json/blob/master/Src/Newtonsoft.Json/Linq/ReadOnlyList.cs#L197
    /// </summary>
    public static class ReadOnlyListLinqExtensions
    {
        /// <summary>
        /// For a receiver typed as IReadOnlyList&lt;T&gt;, overload resolution prefers these over
        /// Enumerable's IEnumerable&lt;T&gt; forms.
        /// </summary>
        public static T ElementAt<T>(this IReadOnlyList<T> list, int index)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // Negative indexes and indexes at or beyond Count throw; a list of Count 3 accepts
            // indexes 0 to 2.
            return index >= 0 && index < list.Count
                ? list[index]
                : throw new ArgumentOutOfRangeException(nameof(index), "Index was out of range. Must be non-negative and less than the size of the list.");
        }

        public static T ElementAtOrDefault<T>(this IReadOnlyList<T> list, int index)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // An out-of-range index gives default(T), which is null for reference types and 0 for
            // int.
            return index >= 0 && index < list.Count
                ? list[index]
                : default(T);
        }

        public static T First<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // An empty list throws InvalidOperationException rather than returning a default.
            return list.Count > 0
                ? list[0]
                : throw new InvalidOperationException("List contains no elements");
        }

        public static T FirstOrDefault<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            return list.Count > 0
                ? list[0]
                : default(T);
        }

        public static T Last<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // The last element is read directly at Count - 1 without walking the list.
            return list.Count > 0
                ? list[list.Count - 1]
                : throw new InvalidOperationException("List contains no elements");
        }

        public static T LastOrDefault<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            return list.Count > 0
                ? list[list.Count - 1]
                : default(T);
        }

        public static T Single<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // Exactly one element is required; zero and two or more elements both throw
            // InvalidOperationException, with different messages.
            switch (list.Count)
            {
                case 0:
                    throw new InvalidOperationException("List contains no elements");
                case 1:
                    return list[0];
                default:
                    throw new InvalidOperationException("List contains more than one element");
            }
        }

        public static T SingleOrDefault<T>(this IReadOnlyList<T> list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            // Only an empty list falls back to default(T); two or more elements still throw, just
            // as in Single.
            switch (list.Count)
            {
                case 0:
                    return default(T);
                case 1:
                    return list[0];
                default:
                    throw new InvalidOperationException("List contains more than one element");
            }
        }
    }
}

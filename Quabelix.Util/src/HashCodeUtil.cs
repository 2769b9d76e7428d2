/*
 * Folds the hashes of a sequence's elements into one int with DefaultHashCodeBuilder. One method
 * keeps the elements in their order; the other sorts the element hashes first, so order stops
 * mattering. Each element first becomes Init.Hash(x), which is 527 plus its own hash, and an empty
 * sequence yields 17.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quabelix.Util
{
    public static class HashCodeUtil
    {
        public static int GetHashCodeForUnorderedSequence<T>(this IEnumerable<T> seq)
        {
            if (seq == null)
            {
                throw new ArgumentNullException(nameof(seq));
            }

            var finalHashCode = DefaultHashCodeBuilder.Init;
            // Example: element hashes 5 and 3 give 532 and 530, which sort to 530, 532. Then
            // 17*31+530 = 1057 and 1057*31+532 = 33299, in either input order.
            foreach (int seqElemHashCode in seq.Select(x => DefaultHashCodeBuilder.Init.Hash(x).Value).OrderBy(x => x))
            {
                finalHashCode = finalHashCode.Hash(seqElemHashCode);
            }

            return finalHashCode;
        }

        public static int GetHashCodeForOrderedSequence<T>(this IEnumerable<T> seq)
        {
            if (seq == null)
            {
                throw new ArgumentNullException(nameof(seq));
            }

            var finalHashCode = DefaultHashCodeBuilder.Init;
            foreach (int seqElemHashCode in seq.Select(x => DefaultHashCodeBuilder.Init.Hash(x).Value))
            {
                finalHashCode = finalHashCode.Hash(seqElemHashCode);
            }

            return finalHashCode;
        }
    }
}

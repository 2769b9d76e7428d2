/*
 * Lets a KeyValuePair be split with tuple syntax, e.g. foreach (var (key, value) in dictionary).
 */
using System.Collections.Generic;

namespace Quabelix.Util
{
    public static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}

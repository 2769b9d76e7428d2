/*
 * An immutable hash accumulator: it starts at 17, and for each value it multiplies by 31 and adds
 * the value's hash from the default equality comparer. The instance Hash returns a new builder, so
 * calls chain from Init. The static overloads compute the same fold for two to five values in one
 * call. The implicit int conversion lets a builder be returned directly as the final hash.
 */
using System;
using System.Collections.Generic;

namespace Quabelix.Util
{
    public struct DefaultHashCodeBuilder : IEquatable<DefaultHashCodeBuilder>
    {
        private const int HashCodeInit = 17;
        private const int HashCodeMultiplier = 31;

        public DefaultHashCodeBuilder(int value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Starting point of every chain; hashing nothing leaves 17.
        /// </summary>
        public static DefaultHashCodeBuilder Init { get; } = new DefaultHashCodeBuilder(HashCodeInit);

        public int Value { get; }

        public static implicit operator int(DefaultHashCodeBuilder hashCodeBuilder) => hashCodeBuilder.Value;

        public static bool operator ==(DefaultHashCodeBuilder left, DefaultHashCodeBuilder right) => left.Equals(right);

        public static bool operator !=(DefaultHashCodeBuilder left, DefaultHashCodeBuilder right) => !(left == right);

        /// <summary>
        /// Example with ints, whose hash is their own value: Hash(1, 2) gives 17*31+1 = 528, then
        /// 528*31+2 = 16370. Init.Hash(1).Hash(2) gives the same.
        /// </summary>
        public static int Hash<T1, T2>(T1 obj1, T2 obj2)
        {
            var hashCode = HashCodeInit;
            // A null argument reaches the comparer as null and hashes to 0. Unless checked
            // arithmetic is enabled, overflow in the multiply-add wraps around instead of
            // throwing.
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T1>.Default.GetHashCode(obj1 == null ? default(T1) : obj1);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T2>.Default.GetHashCode(obj2 == null ? default(T2) : obj2);

            return hashCode;
        }

        public static int Hash<T1, T2, T3>(T1 obj1, T2 obj2, T3 obj3)
        {
            var hashCode = HashCodeInit;
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T1>.Default.GetHashCode(obj1 == null ? default(T1) : obj1);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T2>.Default.GetHashCode(obj2 == null ? default(T2) : obj2);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T3>.Default.GetHashCode(obj3 == null ? default(T3) : obj3);

            return hashCode;
        }

        public static int Hash<T1, T2, T3, T4>(T1 obj1, T2 obj2, T3 obj3, T4 obj4)
        {
            var hashCode = HashCodeInit;
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T1>.Default.GetHashCode(obj1 == null ? default(T1) : obj1);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T2>.Default.GetHashCode(obj2 == null ? default(T2) : obj2);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T3>.Default.GetHashCode(obj3 == null ? default(T3) : obj3);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T4>.Default.GetHashCode(obj4 == null ? default(T4) : obj4);

            return hashCode;
        }

        public static int Hash<T1, T2, T3, T4, T5>(T1 obj1, T2 obj2, T3 obj3, T4 obj4, T5 obj5)
        {
            var hashCode = HashCodeInit;
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T1>.Default.GetHashCode(obj1 == null ? default(T1) : obj1);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T2>.Default.GetHashCode(obj2 == null ? default(T2) : obj2);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T3>.Default.GetHashCode(obj3 == null ? default(T3) : obj3);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T4>.Default.GetHashCode(obj4 == null ? default(T4) : obj4);
            hashCode = hashCode * HashCodeMultiplier + EqualityComparer<T5>.Default.GetHashCode(obj5 == null ? default(T5) : obj5);

            return hashCode;
        }

        /// <summary>
        /// Leaves this builder unchanged and returns one holding Value*31 plus the object's hash,
        /// so the order in which values are added changes the result.
        /// </summary>
        public DefaultHashCodeBuilder Hash<T>(T objToHash)
        {
            int objHashCode = EqualityComparer<T>.Default.GetHashCode(objToHash == null ? default(T) : objToHash);
            return new DefaultHashCodeBuilder(this.Value * HashCodeMultiplier + objHashCode);
        }

        public int ToInt32() => this.Value;

        public override int GetHashCode() => this.Value;

        /// <summary>
        /// Two builders are equal exactly when their Values are, consistent with GetHashCode
        /// returning that Value.
        /// </summary>
        public override bool Equals(object obj) => obj is DefaultHashCodeBuilder && this.Equals((DefaultHashCodeBuilder)obj);

        public bool Equals(DefaultHashCodeBuilder other) => this.Value == other.Value;
    }
}

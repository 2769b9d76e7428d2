/*
 * Immutable value holding the Reason reported for a pexcision session state change. SetStateAsync
 * starts it at OK before handing it to native code, and equality and hashing look only at Reason.
 */
using System;
using Quabelix.Util;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Result of changing a <see cref="Quabelix.PmxSharp.PexcisionSession"/>'s state.
	/// </summary>
	public readonly struct PexcisionSessionStateChangeResult : IEquatable<PexcisionSessionStateChangeResult>
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="T:Quabelix.PmxSharp.PexcisionSessionStateChangeResult"/> struct.
		/// </summary>
		/// <param name="reason">State change reason.</param>
		public PexcisionSessionStateChangeResult(PexcisionSessionStateChangeReason reason)
		{
			this.Reason = reason;
		}

		/// <summary>
		/// The (possible) failure reason behind an unsuccessful state change.
		/// </summary>
		/// <value>One of the <see cref="PexcisionSessionStateChangeReason"/> values.</value>
		public PexcisionSessionStateChangeReason Reason { get; }

		#region System.IEquatable<T>
		/// <summary>
		/// == and != delegate to Equals, so two results compare equal exactly when their Reason
		/// values match.
		/// </summary>
		public static bool operator ==(
			PexcisionSessionStateChangeResult left, PexcisionSessionStateChangeResult right) =>
			left.Equals(right);
		public static bool operator !=(
			PexcisionSessionStateChangeResult left, PexcisionSessionStateChangeResult right) =>
			!(left == right);
		public bool Equals(PexcisionSessionStateChangeResult other) => this.Reason == other.Reason;
		/// <summary>
		/// A null or a boxed value of another type gives false.
		/// </summary>
		public override bool Equals(object obj) =>
			obj is PexcisionSessionStateChangeResult other ? this.Equals(other) : false;
		/// <summary>
		/// Hashes Reason through DefaultHashCodeBuilder.Init and casts the result to int, so equal
		/// results share a hash code.
		/// </summary>
		public override int GetHashCode() => (int)DefaultHashCodeBuilder.Init.Hash(this.Reason);
		#endregion
	}
}

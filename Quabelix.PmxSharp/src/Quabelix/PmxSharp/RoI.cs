/*
 * Four-int rectangle passed to and from native code in arrays, with value equality over all four
 * fields.
 */
using System;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// Region of interest struct.
	/// </summary>
	public readonly struct RoI : IEquatable<RoI>
	{
		public RoI(int x, int y, int width, int height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		#region Properties
		/// <summary>
		/// The field order x, y, width, height is the sequential layout the marshaler uses for
		/// native RoI arrays.
		/// </summary>
		private readonly int x;
		public int X => this.x;

		private readonly int y;
		public int Y => this.y;

		private readonly int width;
		public int Width => this.width;

		private readonly int height;
		public int Height => this.height;
		#endregion

		#region System.IEquatable members
		public static bool operator ==(RoI left, RoI right) => left.Equals(right);
		public static bool operator !=(RoI left, RoI right) => !(left == right);

		public bool Equals(RoI other)
		{
			return this.X == other.X &&
			       this.Y == other.Y &&
			       this.Width == other.Width &&
			       this.Height == other.Height;
		}

		/// <summary>
		/// A null or a value of another type gives false; equal values also hash alike, since
		/// GetHashCode uses the same four fields.
		/// </summary>
		public override bool Equals(object obj) => obj is RoI && this.Equals((RoI)obj);
		public override int GetHashCode() =>
			Quabelix.Util.DefaultHashCodeBuilder.Hash(this.x, this.y, this.width, this.height);
		#endregion
	}
}

/*
 * Event args carrying the new region list raised by PexcisionVideoOutput.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Quabelix.PmxSharp
{
	/// <summary>
	/// <see cref="Quabelix.PmxSharp.IPexcisionVideoOutput"/>'s
	/// <see cref="Quabelix.PmxSharp.IPexcisionVideoOutput.RoIListChanged"/> event args.
	/// </summary>
	public class RoIListChangedEventArgs : EventArgs
	{
		/// <summary>
		/// <see cref="Quabelix.PmxSharp.IPexcisionVideoOutput"/>'s new ROI list.
		/// </summary>
		public IImmutableList<RoI> RoIs { get; }

		public RoIListChangedEventArgs(ImmutableList<RoI> rois)
		{
			if (rois == null)
			{
				throw new ArgumentNullException(nameof(rois));
			}

			this.RoIs = rois;
		}

		/// <summary>
		/// Copies any sequence into an immutable list; a null sequence passes through as null, and
		/// the other constructor throws ArgumentNullException.
		/// </summary>
		public RoIListChangedEventArgs(IEnumerable<RoI> rois) :
			this(rois?.ToImmutableList())
		{ }
	}
}

using Microsoft.Skype.Bots.Media;
using Quabelix.Util;
using System.Collections.Generic;

namespace Quabelix.Gateway.Media.TeamsBot
{
	public class VideoFormatComparer : EqualityComparer<VideoFormat>
	{
		public override bool Equals(VideoFormat vf1, VideoFormat vf2)
		{
			// Two formats are equal when width, height and frame rate match; any other field is
			// ignored.
			return vf1.Width == vf2.Width && vf1.Height == vf2.Height && vf1.FrameRate == vf2.FrameRate;
		}

		/// <summary>
		/// Hashes the same three fields Equals compares, so equal formats always share a hash.
		/// </summary>
		public override int GetHashCode(VideoFormat vf) => DefaultHashCodeBuilder.Hash(vf.Width, vf.Height, vf.FrameRate);
	}
}

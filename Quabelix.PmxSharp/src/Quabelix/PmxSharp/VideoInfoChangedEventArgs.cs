/*
 * Carries one read-only VideoInfo value to event handlers; the struct is stored by value.
 */
using System;

namespace Quabelix.PmxSharp
{
	public class VideoInfoChangedEventArgs : EventArgs
	{
		public VideoInfoChangedEventArgs(VideoInfo videoInfo)
		{
			this.VideoInfo = videoInfo;
		}

		public VideoInfo VideoInfo { get; }
	}
}

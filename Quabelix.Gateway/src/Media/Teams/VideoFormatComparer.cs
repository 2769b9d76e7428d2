/*
 * Decides whether two video formats match by width, height and frame rate alone, ignoring any
 * other format fields. Null arguments throw instead of comparing equal. Hashing uses the same
 * three fields, so formats that compare equal can share keys in hashed collections.
 */
using System;
using System.Collections.Generic;
using Microsoft.Skype.Bots.Media;
using Quabelix.Util;

namespace Quabelix.Gateway.Media.Teams
{
    public class VideoFormatComparer : EqualityComparer<VideoFormat>
    {
        public override bool Equals(VideoFormat vf1, VideoFormat vf2)
        {
            if (vf1 == null) throw new ArgumentNullException(nameof(vf1));
            if (vf2 == null) throw new ArgumentNullException(nameof(vf2));

            return vf1.Width == vf2.Width && vf1.Height == vf2.Height && vf1.FrameRate == vf2.FrameRate;
        }

        public override int GetHashCode(VideoFormat vf)
        {
            if (vf == null) throw new ArgumentNullException(nameof(vf));

            return DefaultHashCodeBuilder.Hash(vf.Width, vf.Height, vf.FrameRate);
        }
    }
}

/*
 * Makes sure an avatar stream holds JPEG data. A stream whose first two bytes match the JPEG start
 * marker passes through unchanged. Any other image is decoded with System.Drawing and re-encoded
 * as JPEG into a new memory stream. The input must be seekable, because the header check rewinds
 * it both before and after reading.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Quabelix.Avatar
{
    public class AvatarJpegVerifier : IAvatarVerifier
    {
        private static readonly byte[] JpegHeaderBytes = { 0xff, 0xd8 };

        public Stream VerifyAndConvert(Stream input)
        {
            if (input != null && !IsJpeg(input))
            {
                return ConvertToJpeg(input);
            }

            return input;
        }

        private static Stream ConvertToJpeg(Stream input)
        {
            try
            {
                using (var sourceImage = Image.FromStream(input))
                {
                    var stream = new MemoryStream();
                    sourceImage.Save(stream, ImageFormat.Jpeg);
                    stream.Seek(0, SeekOrigin.Begin);
                    return stream;
                }
            }
            catch
            {
                // Input that cannot be decoded as an image yields null instead of throwing, so
                // callers must check the result.
                return null;
            }
        }

        private static bool IsJpeg(Stream stream)
        {
            try
            {
                stream.Seek(0, SeekOrigin.Begin);

                var bytes = new byte[JpegHeaderBytes.Length];
                if (stream.Read(bytes, 0, bytes.Length) < bytes.Length)
                {
                    return false;
                }

                return bytes.AsSpan().SequenceEqual(JpegHeaderBytes);
            }
            finally
            {
                stream.Seek(0, SeekOrigin.Begin);
            }
        }
    }
}

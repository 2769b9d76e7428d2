/*
 * Checks that GenerateAvatarByName, given "Ada Lovelace" and 120 by 90, returns a stream that
 * System.Drawing decodes as a JPEG of exactly 120 by 90 pixels, with the format compared by GUID.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Quabelix.Avatar;
using Xunit;

namespace Quabelix.Tests
{
    public class AvatarTests
    {
        [Fact]
        public void GeneratorDrawsInitialsAsJpegOfAskedSize()
        {
            using (var stream = new Quabelix2020AvatarGenerator().GenerateAvatarByName("Ada Lovelace", 120, 90))
            using (var image = Image.FromStream(stream))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(120, 90), image.Size);
            }
        }
    }
}

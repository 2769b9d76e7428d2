using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace Quabelix.Avatar
{
    public class AvatarJpegVerificator : IAvatarVerificator
    {
        /// <summary>
        /// Every JPEG file begins with bytes FF D8, compared in order as uppercase hex.
        /// </summary>
        private readonly List<string> jpgHeaders = new List<string> { "FF", "D8" };

        public Stream VerifyAndConvert(Stream input)
        {
            if (input is null || IsJpg(input))
            {
                return input;
            }

            return ConvertToJpg(input);
        }

        private static Stream ConvertToJpg(Stream input)
        {
            try
            {
                using (var imageToConvert = System.Drawing.Image.FromStream(input))
                {
                    var result = new MemoryStream();
                    imageToConvert.Save(result, ImageFormat.Jpeg);
                    // Rewound so the caller reads the new JPEG from its start.
                    result.Seek(0, SeekOrigin.Begin);
                    return result;
                }
            }
            catch
            {
                // Any decode or save failure yields null.
                return null;
            }
        }

        private bool IsJpg(Stream stream)
        {
            try
            {
                stream.Seek(0, SeekOrigin.Begin);
                foreach (var jpgHeader in jpgHeaders)
                {
                    // At end of stream ReadByte returns -1, which formats to a value matching no
                    // header, so a short stream counts as not JPEG.
                    var currentByte = stream.ReadByte().ToString("X2", CultureInfo.InvariantCulture);
                    if (string.Compare(currentByte, jpgHeader, System.StringComparison.Ordinal) != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            finally
            {
                // Rewinds on every exit, so the decoder or the caller always reads from the first
                // byte. The stream must therefore support seeking.
                stream.Seek(0, SeekOrigin.Begin);
            }
        }
    }
}

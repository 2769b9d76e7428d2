/*
 * Turns a name into initials, draws them centred in the configured font and colors on a filled
 * bitmap, and returns the image as a JPEG memory stream. The initials come from a sanitized name
 * split on space, dot or hyphen, with the first two characters as the fallback. A null or
 * whitespace name yields null instead of a stream.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quabelix.Avatar
{
    public class Quabelix2020AvatarGenerator : IAvatarGenerator
    {
        private readonly AvatarStyle avatarStyle;

        public Quabelix2020AvatarGenerator(AvatarStyle avatarStyle)
        {
            this.avatarStyle = avatarStyle ?? throw new ArgumentNullException(nameof(avatarStyle));
        }

        public Quabelix2020AvatarGenerator() : this(new AvatarStyle("Whyte", "#ffffff", "#0a2136"))
        {
        }

        public Stream GenerateAvatarByName(string name, int width, int height)
        {
            var text = ExtractOneOrTwoLettersValue(name);
            if (text == null)
            {
                return null;
            }

            var memoryStream = new MemoryStream();
            using (var imageBitmap = DrawText(text, avatarStyle.FontName, avatarStyle.TextColor, avatarStyle.BackgroundColor, width, height))
            {
                imageBitmap.Save(memoryStream, ImageFormat.Jpeg);
            }

            // Rewound so the caller reads the JPEG from its start; the caller owns the returned
            // stream and disposes it.
            memoryStream.Position = 0;
            return memoryStream;
        }

        private static string ExtractFirstLetters(string unsplittableFullname)
        {
            return unsplittableFullname.Length > 1
                ? string.Join(string.Empty, unsplittableFullname.Take(2))
                : unsplittableFullname.Single().ToString(CultureInfo.InvariantCulture);
        }

        private static Image DrawText(string text, string fontName, Color textColor, Color backColor, int width, int height)
        {
            var image = new Bitmap(width, height);

            using (var graphics = Graphics.FromImage(image))
            {
                // The font size in points scales with the width: a 100-pixel avatar gets (int)(100
                // * 0.35) = 35.
                using (var font = new Font(fontName, (int)(width * 0.35), GraphicsUnit.Point))
                using (var textBrush = new SolidBrush(textColor))
                using (var stringFormat = new StringFormat())
                {
                    stringFormat.LineAlignment = StringAlignment.Center;
                    stringFormat.Alignment = StringAlignment.Center;

                    graphics.Clear(backColor);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.DrawString(text, font, textBrush, width / 2, height / 2, stringFormat);
                    graphics.Save();
                }
            }

            return image;
        }

        private static string SplitAndTake(string fullname, char separator)
        {
            var splitted = fullname.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            // Needs at least two non-empty parts, so "Jane Mary Doe" gives "JD"; a single part
            // yields null, and the caller then tries the next separator.
            return splitted.Length > 1 ? $"{splitted.First().First()}{splitted.Last().First()}" : null;
        }

        private static string SanitizeValue(string fullname)
        {
            fullname = fullname.Trim();

            if (fullname.StartsWith("(", StringComparison.OrdinalIgnoreCase) &&
                fullname.EndsWith(")", StringComparison.OrdinalIgnoreCase))
            {
                // A fully parenthesized name such as "(Jane Doe)" loses only its outer
                // parentheses, so the regex below does not remove the whole name.
                fullname = fullname.Trim('(', ')');
            }

            if (fullname.Contains('(') && fullname.Contains(')'))
            {
                // Removes each parenthesized note together with at most one leading space, so
                // "Jane (x) Doe (y)" becomes "Jane Doe".
                fullname = Regex.Replace(fullname, @" ?\(.*?\)", string.Empty);
            }

            if (fullname.Contains(","))
            {
                var splittedValue = fullname.Split(',');
                // Only the first two comma parts are used, swapped: "Doe, Jane" becomes " Jane
                // Doe", and the space split ignores the leading space.
                fullname = splittedValue[1] + " " + splittedValue[0];
            }

            return fullname;
        }

        private static string ExtractOneOrTwoLettersValue(string fullname)
        {
            if (string.IsNullOrWhiteSpace(fullname))
            {
                return null;
            }

            var value = SanitizeValue(fullname);
            // Space, dot and hyphen are tried in that order. If none gives two parts, the first
            // two characters are used instead, taken from the raw name when sanitizing left
            // nothing, so "()" yields "()".
            return SplitAndTake(value, ' ')
                   ?? SplitAndTake(value, '.')
                   ?? SplitAndTake(value, '-')
                   ?? ExtractFirstLetters(value.Length > 0 ? value : fullname);
        }
    }
}

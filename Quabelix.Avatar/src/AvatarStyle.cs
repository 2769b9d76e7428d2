/*
 * Holds the font name, text color and background color for generated avatars; the color strings
 * are parsed once, at construction, from HTML notation such as #0a2136.
 */
using System.Drawing;

namespace Quabelix.Avatar
{
    public class AvatarStyle
    {
        public AvatarStyle(string fontName = "Whyte", string textColor = "#ffffff", string backgoundColor = "#0a2136")
        {
            FontName = fontName;
            TextColor = ColorTranslator.FromHtml(textColor);
            BackgroundColor = ColorTranslator.FromHtml(backgoundColor);
        }

        public string FontName { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
    }
}

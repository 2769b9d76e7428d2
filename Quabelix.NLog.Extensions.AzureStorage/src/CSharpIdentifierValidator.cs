/*
 * Classifies each UTF-16 char of a name by its Unicode category and returns false at the first
 * char that fails. The first char must be an underscore or a letter; each later char must be a
 * letter or a part character. Chars outside the basic plane arrive as surrogates, which fit
 * neither set, so they fail.
 */
using System.Globalization;

namespace Quabelix.NLog.Extensions.AzureStorage
{
    /// <summary>
    /// Table property names must be C# identifiers: a letter or underscore, then letters, digits,
    /// underscores, combining, connecting or formatting characters.
    /// </summary>
    public static class CSharpIdentifierValidator
    {
        public static bool IsValidIdentifier(string name)
        {
            // Null and empty names fail. For example, "_x1" passes, "1x" fails on its first char,
            // and "a-b" fails at '-', because DashPunctuation is in neither set.
            if (string.IsNullOrEmpty(name) || !(name[0] == '_' || IsLetter(name[0])))
            {
                return false;
            }

            for (int i = 1; i < name.Length; i++)
            {
                if (!IsLetter(name[i]) && !IsPartCharacter(name[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsLetter(char c)
        {
            switch (CharUnicodeInfo.GetUnicodeCategory(c))
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                // LetterNumber counts as a letter, so a Roman numeral char such as U+2160 may
                // start a name.
                case UnicodeCategory.LetterNumber:
                    return true;
                default:
                    return false;
            }
        }

        private static bool IsPartCharacter(char c)
        {
            switch (CharUnicodeInfo.GetUnicodeCategory(c))
            {
                // Digits are allowed only after the first char, because position zero is checked
                // only against underscore and IsLetter.
                case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.ConnectorPunctuation:
                case UnicodeCategory.NonSpacingMark:
                case UnicodeCategory.SpacingCombiningMark:
                case UnicodeCategory.Format:
                    return true;
                default:
                    return false;
            }
        }
    }
}

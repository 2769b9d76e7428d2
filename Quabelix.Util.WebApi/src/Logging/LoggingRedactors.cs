using System.Text.RegularExpressions;

namespace Quabelix.Util.WebApi.Logging
{
    public static class LoggingRedactors
    {
        /// <summary>
        /// Multiline mode anchors each match to a line start, so only header lines are rewritten,
        /// up to the line break.
        /// </summary>
        private static readonly Regex FindAuthorizationHeader = new Regex("(?m)^Authorization: Bearer [^\\r\\n]+");
        /// <summary>
        /// Matches the exact spacing shown; a value without a space after the colon is not
        /// replaced.
        /// </summary>
        private static readonly Regex FindMCUCryptoKeys = new Regex("(?m)\"crypto\": \"[^\"]+\"");

        public static string RedactAuthorizationHeader(string logDetails)
        {
            return FindAuthorizationHeader.Replace(logDetails, "Authorization: Bearer x");
        }

        public static string RedactMCUCryptoKeys(string logDetails)
        {
            return FindMCUCryptoKeys.Replace(logDetails, "\"crypto\": \"x\"");
        }
    }
}

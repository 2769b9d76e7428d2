/*
 * Masks secrets in log text by running a list of regular expressions in order, each on the
 * previous one's output. Within every match, the text captured by the group "redact" is replaced
 * with "x", so "token": "abc" becomes "token": "x" and Authorization: Bearer abc becomes
 * Authorization: Bearer x. The static properties expose ready-made patterns for JSON fields and
 * header lines.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Quabelix.Web.Util.Logging
{
    public class LoggingRedactor : ILoggingRedactor
    {
        private const string Replacement = "x";

        private static readonly Regex CryptoKeyRegex = new Regex(
            "(?im)\"crypto\": \"(?<redact>[^\"]+)\"");

        private static readonly Regex AuthHeaderRegex = new Regex(
            "(?im)^Authorization: Bearer (?<redact>[^\\r\\n]+)");

        private static readonly Regex TokenHeaderRegex = new Regex(
            "(?im)^token: (?<redact>[^\\r\\n]+)");

        private static readonly Regex TokenRegex = new Regex(
            "(?im)\"token\": \"(?<redact>[^\"]+)\"");

        private readonly Regex[] patterns;

        public LoggingRedactor(params Regex[] patterns)
        {
            this.patterns = patterns;
        }

        /// <summary>
        /// With no patterns, the log is returned unchanged.
        /// </summary>
        public string Redact(string log)
        {
            return patterns.Aggregate(
                log,
                (current, pattern) => pattern.Replace(
                    current,
                    match => match.Groups[0].Value.Replace(match.Groups["redact"].Value, Replacement)));
        }

        public static Regex FindCryptoKeys { get; } = CryptoKeyRegex;

        public static Regex FindAuthHeader { get; } = AuthHeaderRegex;

        public static Regex FindTokenHeader { get; } = TokenHeaderRegex;

        public static Regex FindToken { get; } = TokenRegex;
    }
}

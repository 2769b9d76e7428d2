/*
 * Renders one key="value" pair from two layouts, and is registered as pex-keyvalue. Both layouts
 * are rendered per event, and only the value is escaped.
 */
using System;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.LayoutRenderers;
using System.Text.RegularExpressions;

namespace Quabelix.Logging.NLog
{

    [LayoutRenderer("pex-keyvalue")]
    public class PexKeyValueLayoutRenderer : LayoutRenderer
    {

        private static readonly Regex BackslashRegex = new Regex(@"\\", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ValueWrapperRegex = new Regex(@"""", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private const string Divider = "=";

        private const string ValueWrapper = @"""";

        private const string ValueWrapperEscaped = @"\""";

        private const string BackslashEscaped = @"\\";

        /// <summary>
        /// Key is written verbatim, so a key that contains = or a space is not distinguishable in
        /// the output.
        /// </summary>
        [RequiredParameter]
        public Layout Key { get; set; }

        [RequiredParameter]
        public Layout Value { get; set; }

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            string key = Key.Render(logEvent);
            string value = Value.Render(logEvent);

            // Backslashes are escaped first so that the backslash added before each quote is not
            // doubled. Example: a rendered value of C:\"x" becomes C:\\\"x\", wrapped in quotes
            // after key=.
            value = BackslashRegex.Replace(value, BackslashEscaped);
            value = ValueWrapperRegex.Replace(value, ValueWrapperEscaped);
            builder.Append(key);
            builder.Append(Divider);
            builder.Append(ValueWrapper);
            builder.Append(value);
            builder.Append(ValueWrapper);
        }
    }
}

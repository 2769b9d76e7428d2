/*
 * Renders every property of an NLog log event as space-separated key="value" pairs, and is
 * registered for layouts as pex-all-event-properties. Keys and values are converted with the
 * event's format provider. The caller member, file and line properties that
 * PexNLogLogBuilder.Write adds are skipped. Values are escaped but keys are written as they are.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NLog;
using NLog.Config;
using NLog.LayoutRenderers;

namespace Quabelix.Logging.NLog
{
    [LayoutRenderer("pex-all-event-properties")]
    public class PexAllEventPropertiesLayoutRenderer : LayoutRenderer
    {
        private static readonly Regex BackslashRegex = new Regex(@"\\", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex ValueWrapperRegex = new Regex(@"""", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private const string Divider = "=";

        private const string Separator = " ";

        private const string ValueWrapper = @"""";

        private const string ValueWrapperEscaped = @"\""";

        private const string BackslashEscaped = @"\\";

        private static readonly IList<string> FilterOutAttributes = new List<string>() { "CallerMemberName", "CallerFilePath", "CallerLineNumber" };

        protected override void Append(StringBuilder builder, LogEventInfo logEvent)
        {
            // An event without properties appends nothing.
            if (logEvent.HasProperties)
            {
                IFormatProvider formatProvider = GetFormatProvider(logEvent);

                bool isFirst = true;
                foreach (var pair in logEvent.Properties)
                {
                    string key = Convert.ToString(pair.Key, formatProvider);
                    if (FilterOutAttributes.Contains(key))
                        continue;
                    // A null value converts to an empty string and is rendered as key="".
                    string value = Convert.ToString(pair.Value, formatProvider);

                    // The separator goes before every written pair except the first. isFirst is
                    // cleared only after a pair passes the filter, so a skipped caller property
                    // leaves no stray space.
                    if (!isFirst)
                    {
                        builder.Append(Separator);
                    }
                    isFirst = false;

                    // Backslashes must be escaped before quotes, or the backslash added in front
                    // of each quote would be doubled again. Example: say "hi" becomes say \"hi\",
                    // and a\b becomes a\\b.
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
    }
}

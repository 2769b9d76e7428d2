/*
 * Turns a header map and a raw body into one text block for the HTTP log entries. Each header
 * becomes one "Name: v1,v2" line; a body that parses as JSON is re-serialized with indentation,
 * and any other body is kept verbatim. Both forms put ": " after a name, which is the spacing
 * LoggingRedactor's patterns look for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Quabelix.Web.Util.Logging
{
    public static class HttpLoggingUtil
    {
        /// <summary>
        /// Returns an empty string when there are no headers and no body. Otherwise the result is a
        /// leading newline, the header lines and, when there is a body, a blank line and then the
        /// body. Example: header Accept with value json and body {"a":1} gives a newline, "Accept:
        /// json", a blank line, then {"a": 1} spread over three indented lines.
        /// </summary>
        public static string GetDetail(IDictionary<string, string[]> headers, string body)
        {
            var headersText = GetHeadersText(headers);
            var bodyText = GetBodyText(body);

            var detail = new StringBuilder();

            if (headersText.Length > 0 || bodyText.Length > 0)
            {
                detail.Append(Environment.NewLine);
                detail.Append(headersText);

                if (bodyText.Length > 0)
                {
                    detail.Append(Environment.NewLine);
                    detail.Append(Environment.NewLine);
                    detail.Append(bodyText);
                }
            }

            return detail.ToString();
        }

        private static string GetHeadersText(IDictionary<string, string[]> headers)
        {
            return string.Join(
                Environment.NewLine,
                headers.Select(header => GetHeaderText(header.Key, header.Value)));
        }

        /// <summary>
        /// Values are joined with a bare comma, so the values a and b print as "Name: a,b".
        /// </summary>
        private static string GetHeaderText(string name, IEnumerable<string> values)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}: {1}",
                name,
                string.Join(",", values));
        }

        private static string GetBodyText(string body)
        {
            if (TryFormatJsonBody(body, out var formatted))
            {
                body = formatted;
            }

            return !string.IsNullOrEmpty(body) ? body : string.Empty;
        }

        private static bool TryFormatJsonBody(string body, out string jsonBody)
        {
            jsonBody = null;

            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }

            object jsonObject;

            try
            {
                // DateParseHandling.None keeps date-like strings as strings, so reformatting
                // cannot rewrite their text; any parse failure keeps the original body.
                jsonObject = JsonConvert.DeserializeObject(
                    body,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            catch (Exception)
            {
                return false;
            }

            // A body that is the literal JSON null parses to null and is logged unchanged.
            if (jsonObject == null)
            {
                return false;
            }

            jsonBody = JsonConvert.SerializeObject(
                jsonObject,
                Formatting.Indented);
            return true;
        }
    }
}

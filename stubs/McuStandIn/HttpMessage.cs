// Stand-in MCU: reads one HTTP/1.1 request from a stream and writes a JSON response; enough for the
// gateway's HTTP client (Content-Length bodies, keep-alive, "Expect: 100-continue").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace McuStandIn
{
    public sealed class HttpMessage
    {
        public string Method { get; private set; } = "";
        public string Target { get; private set; } = "";
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; private set; } = "";

        /// <summary>
        /// Null when the peer closed the connection before a request started.
        /// </summary>
        public static HttpMessage? ReadRequest(Stream stream)
        {
            string? requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine))
            {
                return null;
            }

            string[] parts = requestLine!.Split(' ');
            var message = new HttpMessage { Method = parts[0], Target = parts.Length > 1 ? parts[1] : "/" };

            string? line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line!.IndexOf(':');
                if (colon > 0)
                {
                    message.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            if (message.Headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] interim = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(interim, 0, interim.Length);
                stream.Flush();
            }

            if (message.Headers.TryGetValue("Content-Length", out string length))
            {
                var body = new byte[int.Parse(length, CultureInfo.InvariantCulture)];
                int read = 0;
                while (read < body.Length)
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    read += n;
                }

                message.Body = Encoding.UTF8.GetString(body);
            }

            return message;
        }

        public static void WriteResponse(Stream stream, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            string reason = status == 200 ? "OK" : status == 403 ? "Forbidden" : "Not Found";
            byte[] head = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture,
                "HTTP/1.1 {0} {1}\r\nContent-Type: application/json\r\nContent-Length: {2}\r\n\r\n", status, reason, body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string? ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                }

                bytes.Add((byte)b);
            }

            return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
        }
    }
}

// Stand-in support (stubs/): a minimal HTTP/1.1 server bound to 127.0.0.1, plain or over TLS, that
// hands each request to the stand-in's handler. Requests carry a Content-Length body (no chunking),
// "Expect: 100-continue" is answered; connections are kept alive until the client closes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Quabelix.Stubs.LoopbackHttp
{
    public sealed class LoopbackHttpServer : IDisposable
    {
        private readonly Func<StubRequest, StubResponse> handler;
        private readonly X509Certificate2 certificate;
        private readonly TcpListener listener;

        public LoopbackHttpServer(Func<StubRequest, StubResponse> handler, int port = 0, X509Certificate2 certificate = null)
        {
            this.handler = handler;
            this.certificate = certificate;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            BaseUri = new Uri($"{(certificate == null ? "http" : "https")}://127.0.0.1:{Port}");
            Task.Run(AcceptLoopAsync);
        }

        public int Port { get; }

        public Uri BaseUri { get; }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, which ends the accept loop;
        /// connections already accepted keep being served until their clients close them.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        // Only TLS 1.2 is offered and no client certificate is asked for.
                        await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false).ConfigureAwait(false);
                        stream = ssl;
                    }

                    StubRequest request;
                    while ((request = await ReadRequestAsync(stream).ConfigureAwait(false)) != null)
                    {
                        StubResponse response;
                        try
                        {
                            response = handler(request);
                        }
                        catch (Exception e)
                        {
                            response = StubResponse.Text(500, e.ToString());
                        }

                        await WriteResponseAsync(stream, response).ConfigureAwait(false);
                        response.Sent?.Invoke();
                        if (string.Equals(request.Header("Connection"), "close", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (AuthenticationException)
                {
                }
            }
        }

        private static async Task<StubRequest> ReadRequestAsync(Stream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                {
                    return null;
                }

                head.Append((char)one[0]);
            }

            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            string[] requestLine = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] interim = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                await stream.WriteAsync(interim, 0, interim.Length).ConfigureAwait(false);
            }

            // Only Content-Length bodies are read: with Transfer-Encoding: chunked the body stays
            // empty and the chunk lines are read as the next request's head.
            var body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;)
            {
                int n = await stream.ReadAsync(body, read, body.Length - read).ConfigureAwait(false);
                if (n == 0)
                {
                    return null;
                }

                read += n;
            }

            return new StubRequest(requestLine[0], requestLine[1], headers, body);
        }

        private static async Task WriteResponseAsync(Stream stream, StubResponse response)
        {
            var head = new StringBuilder();
            // The reason phrase is the HttpStatusCode enum name, e.g. NotFound for 404 rather than
            // Not Found; a code the enum lacks gives its number.
            head.Append($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\n");
            head.Append($"Content-Length: {response.Body.Length}\r\n");
            if (response.ContentType != null)
            {
                head.Append($"Content-Type: {response.ContentType}\r\n");
            }

            foreach (var header in response.Headers)
            {
                head.Append($"{header.Key}: {header.Value}\r\n");
            }

            head.Append("\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(response.Body, 0, response.Body.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
    }
}

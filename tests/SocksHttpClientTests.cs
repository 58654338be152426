/*
 * Exercises SocksHttpClient end to end against an in-process Kestrel server that has a plain HTTP
 * and an HTTPS loopback listener, reached through GatewayServer. The gateway's ticket "web" leads
 * to the HTTP listener and "tls" to the HTTPS one. The static fields start both servers once, in
 * textual order, because GatewayUrl needs the listener URLs to be set already. The tests check
 * bodies, the reset event, ticket changes, disposal, chunked bodies and, using a tinyproxy process
 * that must be on the PATH, the system proxy.
 */
using CtxUtilsCli;
using Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Xunit;

namespace libctxutilsWinDotNet.Tests
{
    public class SocksHttpClientTests
    {
        /// <summary>
        /// Collects info and error messages so tests can assert on them, while warnings are
        /// dropped.
        /// </summary>
        private class Logger : ICtxUtilsLoggerDelegateCli
        {
            public readonly List<string> Info = new(), Errors = new();
            public void LogInfo(string message) => Info.Add(message);
            public void LogWarning(string message) { }
            public void LogError(string message) => Errors.Add(message);
        }

        private static readonly WebApplication Web = StartWebServer();
        private static readonly Uri HttpUrl = new(Web.Urls.First(u => u.StartsWith("http:")));
        private static readonly Uri HttpsUrl = new(Web.Urls.First(u => u.StartsWith("https:")).Replace("127.0.0.1", "localhost"));
        /// <summary>
        /// Port 0 lets the gateway bind a free port, which Start returns.
        /// </summary>
        private static readonly string GatewayUrl = $"https://localhost:{GatewayServer.Start(0, new() { ["web"] = HttpUrl.Authority, ["tls"] = $"127.0.0.1:{HttpsUrl.Port}" })}";

        private static WebApplication StartWebServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, 0);
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(GatewayServer.Certificate));
            });
            var app = builder.Build();
            // Echoes the scheme the server saw, so "http" or "https" tells which listener
            // answered.
            app.MapGet("/", (HttpRequest request) => Results.Text(request.Scheme));
            app.MapPost("/", async (HttpRequest request) => Results.Text(await new StreamReader(request.Body).ReadToEndAsync(), request.ContentType));
            app.MapGet("/chunked", async (HttpResponse response) =>
            {
                // No Content-Length is set, and the flush sends the first part on its own, so the
                // response arrives chunked and split at the flush.
                await response.WriteAsync("part 1, ");
                await response.Body.FlushAsync();
                await response.WriteAsync("part 2");
            });
            app.Start();
            return app;
        }

        private static SocksHttpClient Client(string ticket, Logger? logger = null)
        {
            return new SocksHttpClient(logger ?? new Logger(), ticket, GatewayUrl);
        }

        private static string Get(SocksHttpClient client, Uri url)
        {
            return client.SendAndGetResponse("GET", $"{url}", new(), "").Body;
        }

        [Fact]
        public void SendsRequestsThroughGateway()
        {
            using var client = Client("web");
            // The non-ASCII body checks that Content-Length counts bytes rather than characters.
            var response = client.SendAndGetResponse("POST", $"{HttpUrl}", new() { ["Content-Type"] = "text/plain" }, "héllo");
            Assert.Equal(HttpStatusCode.OK, response.HttpCode);
            Assert.Contains("Content-Type: text/plain", response.Headers);
            Assert.Equal("héllo", response.Body);
            Assert.Equal("http", Get(client, HttpUrl));
            Assert.Equal("https", Get(Client("tls"), HttpsUrl));
        }

        [Fact]
        public void ReachesGatewayThroughSystemProxy()
        {
            // Binds port 0 to find a free port, then releases it so tinyproxy can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = Path.GetTempFileName();
            File.WriteAllText(config, $"Port {port}\nListen 127.0.0.1\n");
            using var tinyproxy = Process.Start(new ProcessStartInfo("tinyproxy", $"-d -c {config}") { RedirectStandardOutput = true })!;
            // Waits for tinyproxy's ready line. If its output closes first, ReadLine gives null
            // and Contains throws.
            while (!tinyproxy.StandardOutput.ReadLine()!.Contains("Accepting connections"))
            {
            }
            var defaultProxy = HttpClient.DefaultProxy;
            // DefaultProxy is process-wide, so the old value is restored in the finally block.
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{port}");
            try
            {
                var logger = new Logger();
                Assert.Equal("http", Get(Client("web", logger), HttpUrl));
                Assert.Contains(logger.Info, m => m.Contains($"using proxy 127.0.0.1:{port}"));
                Assert.Empty(logger.Errors);

                // Even with the proxy killed, a new client is still expected to reach the server.
                tinyproxy.Kill();
                tinyproxy.WaitForExit();
                Assert.Equal("http", Get(Client("web"), HttpUrl));
            }
            finally
            {
                HttpClient.DefaultProxy = defaultProxy;
                tinyproxy.Kill();
            }
        }

        [Fact]
        public void NewTicketDropsConnection()
        {
            using var client = Client("web");
            Assert.Equal("http", Get(client, HttpUrl));
            // After the ticket is switched, the next request must reach the HTTPS listener.
            client.SetSocksParameters("tls", GatewayUrl);
            Assert.Equal("https", Get(client, HttpsUrl));
        }

        [Fact]
        public void RaisesResetOnRefusedTicketAndHttpError()
        {
            var resets = 0;
            using var client = Client("unknown");
            client.OnConnectionResetRequired += (sender, e) => resets++;
            // The gateway answers an unknown ticket with code 2, which must surface as
            // RULESET_PROHIBITS and raise exactly one reset.
            Assert.Contains("RULESET_PROHIBITS", Assert.Throws<Exception>(() => Get(client, HttpUrl)).Message);
            Assert.Equal(1, resets);

            client.SetSocksParameters("web", GatewayUrl);
            // An HTTP 404 response is expected to raise a second reset without throwing.
            Assert.Equal(HttpStatusCode.NotFound, client.SendAndGetResponse("GET", $"{HttpUrl}missing", new(), "").HttpCode);
            Assert.Equal(2, resets);
        }

        [Fact]
        public void RefusesRequestAfterDispose()
        {
            var client = Client("web");
            client.Dispose();
            Assert.Throws<ObjectDisposedException>(() => Get(client, HttpUrl));
        }

        [Fact]
        public void ReadsChunkedBodyWhole()
        {
            using var client = Client("web");
            // Repeated on the same client to check that a second chunked response is read
            // correctly after the first.
            Assert.Equal("part 1, part 2", Get(client, new Uri(HttpUrl, "chunked")));
            Assert.Equal("part 1, part 2", Get(client, new Uri(HttpUrl, "chunked")));
        }
    }
}

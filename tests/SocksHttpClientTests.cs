using CtxUtilsCli;
using Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace libctxutilsWinDotNet.Tests
{
    public class SocksHttpClientTests
    {
        private class Logger : ICtxUtilsLoggerDelegateCli
        {
            public readonly List<string> Errors = new();
            public void LogInfo(string message) { }
            public void LogWarning(string message) { }
            public void LogError(string message) => Errors.Add(message);
        }

        private static readonly WebApplication Web = StartWebServer();
        private static readonly Uri HttpUrl = new(Web.Urls.First(u => u.StartsWith("http:")));
        private static readonly Uri HttpsUrl = new(Web.Urls.First(u => u.StartsWith("https:")).Replace("127.0.0.1", "localhost"));
        private static readonly GatewayServer Gateway = new(0, new() { ["web"] = HttpUrl.Authority, ["tls"] = $"127.0.0.1:{HttpsUrl.Port}" });

        private static WebApplication StartWebServer()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, 0);
                kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(GatewayServer.Certificate));
            });
            var app = builder.Build();
            app.MapGet("/", (HttpContext context) => Results.Text($"{context.Connection.LocalPort}"));
            app.MapPost("/echo", async (HttpRequest request) => Results.Text(await new StreamReader(request.Body).ReadToEndAsync(), request.ContentType));
            app.Start();
            return app;
        }

        private static SocksHttpClient Client(string ticket, Logger? logger = null)
        {
            return new SocksHttpClient(logger ?? new Logger(), ticket, $"https://localhost:{Gateway.Port}");
        }

        [Fact]
        public void SendsRequestsThroughGateway()
        {
            using var client = Client("web");
            var response = client.SendAndGetResponse("POST", $"{HttpUrl}echo", new() { ["Content-Type"] = "text/plain" }, "héllo");
            Assert.Equal(HttpStatusCode.OK, response.HttpCode);
            Assert.Contains("Content-Type: text/plain", response.Headers);
            Assert.Equal("héllo", response.Body);
            Assert.Equal($"{HttpUrl.Port}", client.SendAndGetResponse("GET", $"{HttpUrl}", new(), "").Body);

            using var tlsClient = Client("tls");
            Assert.Equal($"{HttpsUrl.Port}", tlsClient.SendAndGetResponse("GET", $"{HttpsUrl}", new(), "").Body);
        }
    }
}

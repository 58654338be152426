// Stand-in for the secure gateway: TLS, then SOCKS5 CONNECT to the server that the ticket names. Usage: PORT TICKET HOST:PORT ...
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Gateway
{
    public static class GatewayServer
    {
        public static readonly X509Certificate2 Certificate = X509Certificate2.CreateFromPemFile(AppContext.BaseDirectory + "localhost.pem");

        public static Task Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Skip(1).Chunk(2).ToDictionary(p => p[0], p => p[1]));
            Console.WriteLine($"Gateway listening on port {args[0]}");
            return Task.Delay(-1);
        }

        public static int Start(int port, Dictionary<string, string> tickets)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    _ = ServeAsync(await listener.AcceptTcpClientAsync(), tickets);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static async Task ServeAsync(TcpClient client, Dictionary<string, string> tickets)
        {
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(Certificate);
            var buffer = new byte[257];
            await tls.ReadExactlyAsync(buffer, 0, 2);
            await tls.ReadExactlyAsync(buffer, 0, buffer[1]);
            await tls.WriteAsync(new byte[] { 5, 0 });
            await tls.ReadExactlyAsync(buffer, 0, 5);
            var length = buffer[4];
            await tls.ReadExactlyAsync(buffer, 0, length + 2);

            using var server = new TcpClient();
            byte code = 2;
            if (tickets.TryGetValue(Encoding.ASCII.GetString(buffer, 0, length), out var target))
            {
                var hostAndPort = target.Split(':');
                code = await server.ConnectAsync(hostAndPort[0], int.Parse(hostAndPort[1])).ContinueWith(t => (byte)(t.IsFaulted ? 5 : 0));
            }
            await tls.WriteAsync(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 });
            if (code == 0)
            {
                await Task.WhenAny(tls.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(tls));
            }
        }
    }
}

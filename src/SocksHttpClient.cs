/*
 * Sends one HTTP request at a time over a tunnel that is built on first use and then reused.
 * InitializeConnection opens TCP to the SOCKS server, either directly or through an HTTP CONNECT
 * proxy. It then runs TLS to that server, calls Socks5.Connect with the ticket and, for https
 * targets, adds an inner TLS layer. InitializeConnection fills `_networkStream`, `_sslStream` and
 * `_socks5` together, and CloseExistingConnections clears them together, so the next send rebuilds
 * the tunnel. On failures and error statuses the class raises OnConnectionResetRequired but leaves
 * tearing down the connection to the handler.
 */
using CtxNetworkingCli;
using CtxUtilsCli;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;

namespace libctxutilsWinDotNet
{
    public class SocksHttpClient : ISocksHttpClientCli, IDisposable
    {
        /// <summary>
        /// Raised when a send throws or when a response has status 400 or above.
        /// </summary>
        public event EventHandler? OnConnectionResetRequired;

        private readonly ICtxUtilsLoggerDelegateCli _logger;
        /// <summary>
        /// Presented through Socks5.Connect each time a tunnel is built.
        /// </summary>
        private string? _staTicket;
        private Uri? _socksServerUrl;
        /// <summary>
        /// Set by every send before any connection is built, because InitializeConnection reads its
        /// scheme and host.
        /// </summary>
        private Uri? _requestUri;
        /// <summary>
        /// Outermost stream that requests are written to; for https targets it is a second TLS
        /// layer wrapping the first.
        /// </summary>
        private SslStream? _sslStream;
        private Socks5? _socks5;
        private NetworkStream? _networkStream;
        private bool _disposed = false;

        public SocksHttpClient(ICtxUtilsLoggerDelegateCli logger, string staTicket, string socksServerUrl)
        {
            _logger = logger;
            _staTicket = staTicket;
            _socksServerUrl = new Uri(socksServerUrl);
            
            _logger.LogInfo($"Created SocksHttpClient with socksServerUrl: {socksServerUrl}");
        }

        public void SetSocksParameters(string staTicket, string socksServerUrl)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var parametersChanged = _staTicket != staTicket || _socksServerUrl?.ToString() != socksServerUrl;
            _staTicket = staTicket;
            _socksServerUrl = new Uri(socksServerUrl);

            if (parametersChanged)
            {
                CloseExistingConnections();
            }
        }

        public HttpResponseCli SendAndGetResponse(string method, string requestUrl, Dictionary<string, string> headers, string postData)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            try
            {
                _requestUri = new Uri(requestUrl);

                // An existing tunnel is reused, so only the request that builds it decides whether
                // inner TLS is added.
                if (_sslStream == null || _socks5 == null)
                {
                    InitializeConnection();
                }

                var req = HttpClientHelper.BuildRequest(method, _requestUri, headers, postData);
                var reqBytes = Encoding.UTF8.GetBytes(req);

                try
                {
                    // A failed write here usually means the tunnel dropped; the exception is
                    // signalled and rethrown.
                    _sslStream!.Write(reqBytes, 0, reqBytes.Length);
                    _sslStream.Flush();
                }
                catch (IOException ex)
                {
                    _logger.LogError($"IOException when sending request: {ex.Message}");
                    OnConnectionResetRequired?.Invoke(this, EventArgs.Empty);
                    throw;
                }

                _logger.LogInfo($"Sending {method} request: {_requestUri}");
                var response = HttpClientHelper.ReadHttpResponse(_sslStream!, false);
                _logger.LogInfo($"Received response with status code: {response.HttpStatusCode}");

                // An error status such as 407 or 502 raises the event, but the response is still
                // returned to the caller.
                if (response.HttpStatusCode >= HttpStatusCode.BadRequest)
                {
                    OnConnectionResetRequired?.Invoke(this, EventArgs.Empty);
                }

                return new HttpResponseCli
                {
                    HttpCode = response.HttpStatusCode,
                    Headers = new List<string>(response.Headers),
                    Body = response.Body
                };
            }
            catch (Exception e)
            {
                // Anything thrown in the try block ends here, including the rethrown IOException,
                // and is logged and signalled before being rethrown.
                _logger.LogError($"Exception in SendAndGetResponse: {e}");
                OnConnectionResetRequired?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        private void AuthenticateSslStream(SslStream sslStream, string host)
        {
            // Starts from Tls and ORs in each newer name the runtime's enum has; with all three
            // present the result is Tls|Tls11|Tls12|Tls13.
            SslProtocols supportedTls = SslProtocols.Tls;
            foreach (var selected in GetAllowedProtocols<SslProtocols>())
            {
                supportedTls |= selected;
            }
            
            // No client certificates are sent and revocation checking is off; without a validation
            // callback the server certificate goes through default validation against the host
            // name.
            sslStream.AuthenticateAsClient(host, new X509Certificate2Collection(), supportedTls, false);
        }

        private List<TEnum> GetAllowedProtocols<TEnum>()
        {
            string[] protocolStrings = { "tls11", "tls12", "tls13" };
            // Enum names are lowercased so the intersection matches the lowercase candidates;
            // candidates the enum lacks are dropped, and the rest are parsed back
            // case-insensitively.
            var protocolEnumStrings = new HashSet<string>(Enum.GetNames(typeof(TEnum)).Select(p => p.ToLowerInvariant()));
            var intersected = protocolStrings.Intersect(protocolEnumStrings);
            var result = intersected.Select(p => (TEnum)Enum.Parse(typeof(TEnum), p, true)).ToList();
            var supportStrings = result.Where(s => s != null).Select(s => s!.ToString()!).ToArray();
            _logger.LogInfo("Available TLS protocols: " + string.Join(", ", supportStrings));
            return result;
        }

        private void InitializeConnection()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_requestUri == null)
            {
                throw new InvalidOperationException("Request URL must be set before initializing connection");
            }

            // A null proxy address makes SetupStreamWithProxy connect directly.
            var proxyUrl = HttpClientHelper.GetProxyUrl(_socksServerUrl!);
            _networkStream = SetupStreamWithProxy(_socksServerUrl!, proxyUrl);
            _sslStream = new SslStream(_networkStream, false);
            // The outer TLS is checked against the SOCKS server's host name, not the request's.
            AuthenticateSslStream(_sslStream, _socksServerUrl!.Host);

            _logger.LogInfo("Make SOCKS5 connection and present STA ticket to connect to Web Proxy server.");
            _socks5 = new Socks5(_sslStream, _logger);
            // Connect runs over the outer TLS stream, so it must come after that stream is
            // authenticated.
            _socks5.Connect(_staTicket!, 0);

            // The inner TLS wraps the outer one and is checked against the request host; http
            // targets write straight into the outer TLS stream.
            if (_requestUri.Scheme.ToLowerInvariant() == "https")
            {
                _logger.LogInfo("Inner https handshake");
                _sslStream = new SslStream(_sslStream, false);
                AuthenticateSslStream(_sslStream, _requestUri.Host);
            }
        }

        private void CloseExistingConnections()
        {
            try
            {
                // The outermost stream is closed first; for https targets `_sslStream` is the
                // inner layer, and disposing it also disposes the layers beneath it.
                _sslStream?.Close();
                _sslStream?.Dispose();
                _networkStream?.Close();
                _networkStream?.Dispose();
            }
            catch (Exception e)
            {
                _logger.LogWarning($"Error closing existing connections: {e.Message}");
            }
            finally
            {
                // The fields are cleared in finally, so the next send rebuilds the tunnel even if
                // closing threw.
                _sslStream = null;
                _networkStream = null;
                _socks5 = null;
            }
        }

        private NetworkStream SetupStreamWithNoProxy(Uri url)
        {
            _logger.LogInfo($"Contacting {url.Host}:{url.Port} (NO proxy)");
            // The connect is synchronous and throws SocketException on failure; only the stream is
            // kept, not the client.
            var tcpClient = new TcpClient(url.Host, url.Port);
            return tcpClient.GetStream();
        }

        private NetworkStream SetupStreamWithProxy(Uri url, Uri? proxyUrl)
        {
            if (proxyUrl == null)
            {
                return SetupStreamWithNoProxy(url);
            }

            TcpClient? tcpClient = null;
            try
            {
                _logger.LogInfo($"Contacting {url.Host}:{url.Port} (using proxy {proxyUrl.Host}:{proxyUrl.Port})");

                tcpClient = new TcpClient(proxyUrl.Host, proxyUrl.Port);
                var retval = tcpClient.GetStream();

                // Asks the proxy for a tunnel to the SOCKS server, for example "CONNECT host:1080
                // HTTP/1.1", and the empty line ends the headers.
                string proxyHeaders =
                    $"CONNECT {url.Host}:{url.Port} HTTP/1.1\r\n" +
                    $"Host: {url.Host}:{url.Port}\r\n" +
                    $"\r\n";

                _logger.LogInfo($"Sending HTTP CONNECT:\n{proxyHeaders}");

                var proxyRequestBytes = Encoding.UTF8.GetBytes(proxyHeaders);
                retval.Write(proxyRequestBytes, 0, proxyRequestBytes.Length);
                retval.Flush();

                var response = HttpClientHelper.ReadHttpResponse(retval, false);
                _logger.LogInfo($"Proxy response:\n{response}");

                // Only 200 is accepted; any other status is thrown and lands in the fallback
                // below.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"Could not establish SOCKS5 connection. HTTP status: {response.HttpStatusCode}");
                }

                return retval;
            }
            catch (Exception e)
            {
                // Any failure on the proxy path disposes the proxy socket and connects directly;
                // if that also fails, its exception propagates.
                _logger.LogError($"Failed to set up CONNECT proxy: {e}");
                tcpClient?.Dispose();
                return SetupStreamWithNoProxy(url);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing; once the flag is set, every public method throws
            // ObjectDisposedException.
            if (!_disposed)
            {
                if (disposing)
                {
                    CloseExistingConnections();
                }
                _disposed = true;
            }
        }
    }
}

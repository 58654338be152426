/*
 * Runs the client side of a SOCKS5 handshake on an open stream. It offers no authentication, sends
 * CONNECT for a host name and port, checks both replies and consumes the bound address, so the
 * stream starts at the tunneled data. Failures throw an Exception that names a Socks5Error.
 */
using CtxUtilsCli;
using System;
using System.IO;
using System.Text;

namespace libctxutilsWinDotNet
{
    public class Socks5
    {
        private readonly Stream _stream;
        private readonly ICtxUtilsLoggerDelegateCli _logger;

        public Socks5(Stream stream, ICtxUtilsLoggerDelegateCli logger)
        {
            _stream = stream;
            _logger = logger;
        }

        public void Connect(string host, int port)
        {
            _stream.Write([5, 1, 0]);
            var reply = Read(2);
            if (reply[0] != 5 || reply[1] != 0)
            {
                throw Fail(Socks5Error.PROXY_UNABLE_TO_COMPLY);
            }

            var name = Encoding.ASCII.GetBytes(host);
            // Address type 3 is a length-prefixed name, and the port is sent big-endian, so 443
            // becomes 1, 187.
            _stream.Write([5, 1, 0, 3, (byte)name.Length, .. name, (byte)(port >> 8), (byte)port]);
            reply = Read(4);
            if (reply[0] != 5 || reply[1] != 0)
            {
                throw Fail(reply[0] != 5 ? Socks5Error.PROXY_UNABLE_TO_COMPLY : reply[1] <= 8 ? (Socks5Error)reply[1] : Socks5Error.UNKNOWN_ERROR);
            }
            // The length of the bound address depends on its type: 4 bytes for IPv4, 16 for IPv6,
            // otherwise a leading length byte, plus 2 bytes for the port.
            Read((reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Read(1)[0]) + 2);
            _logger.LogInfo("SOCKS5 connection established");
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            return _stream.ReadAtLeast(buffer, count, false) < count ? throw Fail(Socks5Error.PREMATURE_EOF) : buffer;
        }

        private static Exception Fail(Socks5Error error) => new Exception($"SOCKS5 CONNECT failed: {error}");
    }
}

/*
 * Writes raw HTTP/1.1 requests and parses responses directly from a stream, reading the status
 * line and headers byte by byte so that any bytes after the response stay unread. The body is
 * framed by chunked encoding first, then by Content-Length, and by end of stream only when the
 * caller allows it. GetProxyUrl asks the process-wide default proxy whether a URL goes through a
 * proxy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace libctxutilsWinDotNet
{
    public static class HttpClientHelper
    {
        public record HttpResponse(HttpStatusCode HttpStatusCode, List<string> Headers, string Body)
        {
            public override string ToString() => $"{HttpStatusCode}\n{string.Join("\n", Headers)}";
        }

        public static string BuildRequest(string method, Uri uri, Dictionary<string, string> headers, string postData)
        {
            var request = new StringBuilder($"{method} {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n");
            foreach (var header in headers)
            {
                request.Append($"{header.Key}: {header.Value}\r\n");
            }
            if (!string.IsNullOrEmpty(postData))
            {
                // The length counts UTF-8 bytes, so "héllo" is 5 characters but 6 bytes. An empty
                // body sends no Content-Length at all.
                request.Append($"Content-Length: {Encoding.UTF8.GetByteCount(postData)}\r\n");
            }
            return request.Append("\r\n").Append(postData).ToString();
        }

        // Reads one response and not a byte more.
        public static HttpResponse ReadHttpResponse(Stream stream, bool readToEndWithoutLength)
        {
            var status = (HttpStatusCode)int.Parse(ReadLine(stream).Split(' ')[1]);
            var lines = new List<string>();
            for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                lines.Add(line);
            }
            // Splitting at the first colon only keeps any later colons in the value, and header
            // names are matched case-insensitively.
            var headers = lines.Select(h => h.Split(':', 2)).ToLookup(h => h[0], h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);

            var body = new MemoryStream();
            if (headers["Transfer-Encoding"].Any(v => v.EndsWith("chunked")))
            {
                // Chunk sizes are hex, and any extension after ';' is dropped, so "1a;x=y" copies
                // 26 bytes. The loop's step reads the CRLF that ends each chunk, and a size of 0
                // stops the loop.
                for (int size; (size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16)) > 0; ReadLine(stream))
                {
                    CopyBytes(stream, body, size);
                }
                // Skips trailer lines up to the final empty line, so the stream ends exactly after
                // this response.
                while (ReadLine(stream) != "")
                {
                }
            }
            else if (headers["Content-Length"].FirstOrDefault() is string length)
            {
                CopyBytes(stream, body, int.Parse(length));
            }
            else if (readToEndWithoutLength)
            {
                stream.CopyTo(body);
            }
            return new HttpResponse(status, lines, Encoding.UTF8.GetString(body.ToArray()));
        }

        public static Uri? GetProxyUrl(Uri url)
        {
            var proxy = HttpClient.DefaultProxy;
            return proxy.IsBypassed(url) ? null : proxy.GetProxy(url);
        }

        private static void CopyBytes(Stream stream, Stream body, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer);
            body.Write(buffer);
        }

        private static string ReadLine(Stream stream)
        {
            var line = new List<byte>();
            // Reading one byte per call leaves the stream at the byte after '\n'. If the stream
            // ends first, EndOfStreamException is thrown, and non-ASCII bytes decode as '?'.
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                line.Add(b < 0 ? throw new EndOfStreamException() : (byte)b);
            }
            return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
        }
    }
}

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
        public class HttpResponse
        {
            public HttpStatusCode HttpStatusCode { get; set; }
            public List<string> Headers { get; } = new();
            public string Body { get; set; } = "";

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
                request.Append($"Content-Length: {Encoding.UTF8.GetByteCount(postData)}\r\n");
            }
            return request.Append("\r\n").Append(postData).ToString();
        }

        // Reads one response and not a byte more: the stream carries what follows.
        public static HttpResponse ReadHttpResponse(Stream stream, bool readToEndWithoutLength)
        {
            var response = new HttpResponse { HttpStatusCode = (HttpStatusCode)int.Parse(ReadLine(stream).Split(' ')[1]) };
            for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                response.Headers.Add(line);
            }
            var headers = response.Headers.Select(h => h.Split(':', 2)).ToLookup(h => h[0], h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);

            var body = new MemoryStream();
            if (headers["Transfer-Encoding"].Any(v => v.EndsWith("chunked")))
            {
                for (int size; (size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16)) > 0; ReadLine(stream))
                {
                    CopyBytes(stream, body, size);
                }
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
            response.Body = Encoding.UTF8.GetString(body.ToArray());
            return response;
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
            for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                line.Add(b < 0 ? throw new EndOfStreamException() : (byte)b);
            }
            return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r');
        }
    }
}

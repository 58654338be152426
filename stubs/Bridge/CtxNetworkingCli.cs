// Stand-in for the host's bridge assembly CtxNetworkingCli.
using System.Collections.Generic;
using System.Net;

namespace CtxNetworkingCli
{
    public interface ISocksHttpClientCli
    {
        void SetSocksParameters(string staTicket, string socksServerUrl);
        HttpResponseCli SendAndGetResponse(string method, string requestUrl, Dictionary<string, string> headers, string postData);
    }

    public class HttpResponseCli
    {
        public HttpStatusCode HttpCode { get; set; }
        public List<string> Headers { get; set; } = new();
        public string Body { get; set; } = "";
    }
}

/*
 * Adapts one process-wide System.Net.Http.HttpClient to the IHttpClient interface, forwarding each
 * request unchanged.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace LandeRen.Foundation.HttpClient
{
    public class HttpClient : IHttpClient<HttpRequestMessage, HttpResponseMessage>
    {
        /// <summary>
        /// Static, so every instance shares one underlying client.
        /// </summary>
        private static System.Net.Http.HttpClient client = new System.Net.Http.HttpClient();

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return client.SendAsync(request);
        }
    }
}

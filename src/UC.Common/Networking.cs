using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UC.Common.Extensions;

namespace UC.Common.Networking
{
    public class HttpClientFactory
    {
        public static HttpClientFactory Default { get; } = new HttpClientFactory();

        /// <summary>
        /// Each call gives a new HttpClient, owned by the caller.
        /// </summary>
        public HttpClient CreateHttpClient() => new HttpClient();
    }

    /// <summary>
    /// JSON calls through Newtonsoft. The headers are sent as given, and an answer whose status is not a success throws.
    /// </summary>
    public static class HttpClientExtensions
    {
        public static async Task<T> GetForResultAs<T>(this HttpClient client, string url, IDictionary<string, string> headers = null)
        {
            return JsonConvert.DeserializeObject<T>(await client.SendForString(HttpMethod.Get, url, null, headers));
        }

        public static async Task<T> PostJsonForResultAs<T>(this HttpClient client, string url, object body, IDictionary<string, string> headers = null)
        {
            return JsonConvert.DeserializeObject<T>(await client.PostJsonForResultAsString(url, body, headers));
        }

        public static Task<string> PostJsonForResultAsString(this HttpClient client, string url, object body, IDictionary<string, string> headers = null)
        {
            // A null body is sent as the JSON literal null.
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return client.SendForString(HttpMethod.Post, url, content, headers);
        }

        private static async Task<string> SendForString(this HttpClient client, HttpMethod method, string url, HttpContent content, IDictionary<string, string> headers)
        {
            // Disposing the request also disposes its content.
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                foreach (var header in headers.ToEnumerableWithNullCheck())
                {
                    // Authorization values pass as given; a header that belongs on the content is
                    // not accepted here and is left out.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (var response = await client.SendAsync(request))
                {
                    // Throws HttpRequestException before the body is read, so an error body never
                    // reaches the deserializer.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync();
                }
            }
        }
    }
}

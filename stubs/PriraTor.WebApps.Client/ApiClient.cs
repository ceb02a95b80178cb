// Stand-in for the indexing server's client library: the HTTP base that every client uses. Each
// call is one request with JSON, carrying the api key; a failure status throws with the server's
// message.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PriraTor.WebApps.Api
{
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }

    public abstract class ApiClient : IDisposable
    {
        public const string API_KEY_HEADER = "X-Api-Key";

        private readonly HttpClient _http;

        protected ApiClient(string server_url, string api_key, string client_name, string client_version, HttpMessageHandler handler)
        {
            _http = new HttpClient(handler, false) { BaseAddress = new Uri(server_url.TrimEnd('/') + "/") };
            _http.DefaultRequestHeaders.Add(API_KEY_HEADER, api_key);
        }

        protected Task<JToken> GetAsync(string path, CancellationToken cancellation_token)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, path), cancellation_token);
        }

        protected Task<JToken> PostAsync(string path, JToken body, CancellationToken cancellation_token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json")
            };
            return SendAsync(request, cancellation_token);
        }

        private async Task<JToken> SendAsync(HttpRequestMessage request, CancellationToken cancellation_token)
        {
            using (request)
            using (var response = await _http.SendAsync(request, cancellation_token).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json = string.IsNullOrEmpty(text) ? JValue.CreateNull() : JToken.Parse(text);
                if (!response.IsSuccessStatusCode)
                {
                    throw new ApiException((string)(json as JObject)?["message"] ?? response.ReasonPhrase);
                }
                return json;
            }
        }

        protected static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}

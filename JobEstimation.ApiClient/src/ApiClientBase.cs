/*
 * Sends HTTP requests to a REST API for the typed clients and turns the JSON answers into objects.
 * Subclasses pass a relative path to GetAsync or SendAsync. SendAsync joins that path to the base
 * address, adds a bearer token, serializes any body, and throws HttpRequestException for any
 * status that is not a success.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace JobEstimation.ApiClient
{
    /// <summary>
    /// The request code the clients share: bearer token, JSON bodies and answers, failures as exceptions.
    /// </summary>
    public abstract class ApiClientBase
    {
        /// <summary>
        /// One HttpClient serves every client instance and every request.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _baseUrl;

        protected ApiClientBase(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/') + "/";

        public string Token { get; set; }

        protected static string Escape(string s) => Uri.EscapeDataString(s ?? "");

        protected Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);

        protected async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            // A token set on this instance wins. Otherwise the shared AuthConfig token is used,
            // and with neither the request goes out without an Authorization header.
            var token = string.IsNullOrEmpty(Token) ? AuthConfig.CurrentConfig.Token : Token;
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Every non-GET request carries a JSON body, an empty one when body is null.
            if (method != HttpMethod.Get)
                request.Content = new StringContent(body == null ? "" : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The token has expired or is unknown: let the sign-in renew it, and fail this call.
                    AuthConfig.CurrentConfig.RefreshMethod?.Invoke();
                    throw new HttpRequestException("401 (Unauthorized): " + path);
                }
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{(int)response.StatusCode} ({response.ReasonPhrase}): {path}");
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }
}

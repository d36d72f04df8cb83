using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ValneNex.Core.Helpers
{
    /// <summary>
    /// Plain HTTP calls for the updater; a non-success status throws HttpRequestException.
    /// </summary>
    public static class HttpHelper
    {
        static readonly HttpClient _client = new HttpClient();

        /// <summary>
        /// Returns the response body of a GET as a string
        /// </summary>
        public static async Task<string> Get(string url)
        {
            using (var response = await _client.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Downloads the file at the url to the given path
        /// </summary>
        public static async Task DownloadFile(string url, string path)
        {
            using (var response = await _client.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                using (var file = File.Create(path))
                {
                    await response.Content.CopyToAsync(file);
                }
            }
        }
    }
}

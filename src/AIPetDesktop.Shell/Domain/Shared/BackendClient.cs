using System.Net.Http;
using System.Text.Json.Nodes;

namespace AIPetDesktop.Domain.Shared
{
    /// <summary>
    /// Requests to the product's backend, sent with the common headers.
    /// </summary>
    public static class BackendClient
    {
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>GETs the backend address and returns the answer's JSON.</summary>
        public static async Task<JsonNode?> GetJsonAsync(string url, CancellationToken ctk = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            foreach (var header in AppContext.GetCommonHeader())
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            using var response = await _httpClient.SendAsync(request, ctk);
            response.EnsureSuccessStatusCode();
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(ctk));
        }
    }
}

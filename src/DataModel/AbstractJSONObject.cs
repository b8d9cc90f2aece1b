using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;

namespace TelmeVex.DataModel
{
    /// <summary>
    /// Base of the JSON documents that the bootstrap fetches; the JSON names are the property names.
    /// </summary>
    public abstract class AbstractJSONObject<T>
    {
        private static readonly HttpClient Client = new();

        [RequiresUnreferencedCode("Reads T with reflection-based System.Text.Json.")]
        public static async Task<T> FetchJsonAsync(string url)
        {
            using HttpResponseMessage response = await Client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync())
                ?? throw new Exception("Empty JSON document at " + url);
        }
    }
}

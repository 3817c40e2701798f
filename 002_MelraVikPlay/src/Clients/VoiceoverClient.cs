/*
 * Posts a TTS request as JSON to the "speak" endpoint under a given base URL, with the API key in
 * a header, and returns the response body as raw audio bytes. All instances share one static
 * HttpClient with a 60-second timeout.
 */
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System;
using Newtonsoft.Json;

namespace MelraVik.Play.Clients
{
    public class VoiceoverClient : IVoiceoverClient
    {
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        private readonly IPluginLogger _log;

        public VoiceoverClient(IPluginLogger log = null)
        {
            _log = log ?? new Infrastructure.Logger.PluginLogger(LogLevel.Info);
        }

        public async Task<byte[]> GetSpeak(string url, string apiKey, TtsRequest request)
        {
            // Null properties are left out of the JSON rather than sent as null.
            var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            _log.Info($"sending request: {url}, payload size={json.Length} chars");
            _log.Debug("request JSON: " + json);

            // The Uri(base, relative) constructor resolves "speak" against the base: it is
            // appended when the base ends in a slash, and otherwise it replaces the last path
            // segment.
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(url), "speak")))
            {
                requestMessage.Headers.Accept.Clear();
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                requestMessage.Headers.Add("X-API-Key", apiKey);
                requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using (var response = await HttpClient.SendAsync(requestMessage).ConfigureAwait(false))
                {
                    // A non-success status throws HttpRequestException, so an error body is never
                    // returned as audio.
                    response.EnsureSuccessStatusCode();
                    var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    _log.Info($"Received audio ({data.Length} bytes)");
                    return data;
                }
            }
        }
    }
}

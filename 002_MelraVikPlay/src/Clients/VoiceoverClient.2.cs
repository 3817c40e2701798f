/*
 * Sends a text-to-speech request as JSON to a remote service and returns the audio bytes it
 * answers with. The request is serialized with null properties left out and posted to the "speak"
 * path resolved against the given base URL, with the key in an X-API-Key header. A non-success
 * status raises an exception instead of returning data, and one HttpClient with a 60-second
 * timeout serves every instance.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelraVik.Play.Models;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Infrastructure.Logger;
using Newtonsoft.Json;

namespace MelraVik.Play.Clients
{
    public class VoiceoverClient : IVoiceoverClient
    {
        /// <summary>
        /// Static, so every instance and call shares this one client and its 60-second timeout.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            // Общий таймаут
            Timeout = TimeSpan.FromSeconds(60)
        };
        private readonly IPluginLogger _log;

        public VoiceoverClient(IPluginLogger log = null)
        {
            _log = log ?? new PluginLogger(LogLevel.Info);
        }

        public async Task<byte[]> GetSpeak(
            string url,
            string apiKey,
            TtsRequest request)
        {
            string jsonBody = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore 
            });
            _log.Info($"sending request: " + url + jsonBody);
            using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(url), "speak")))
            {
                requestMessage.Headers.Accept.Clear();
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                requestMessage.Headers.Add("X-API-Key", apiKey);

                requestMessage.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                using (var response = await HttpClient.SendAsync(requestMessage).ConfigureAwait(false))
                {
                    // Throws on any non-2xx status, so the caller never gets an error body back as
                    // audio.
                    response.EnsureSuccessStatusCode();
                    var audio = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    _log.Info($"Received audio (" + audio.Length + " bytes)");
                    return audio;
                }
            }
        }
    }
}

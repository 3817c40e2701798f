/*
 * Turns a batch of phrases into WAV audio by posting one JSON request to the voice server's
 * generate endpoint and unpacking the ZIP response into a dictionary of entry name to bytes.
 * GeneratePhrasesAsync validates input and takes the highest phrase priority to choose the
 * per-attempt timeout and attempt count. It then loops over attempts, and each response status
 * becomes a result, a retry with exponential backoff, or an exception. Every attempt carries a
 * freshly built HS256 bearer token, and the first 401 earns one replay that does not use up an
 * attempt. The HttpClient is reused across calls and disposed only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Helpers;
using MelraVik.Play.Models;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// =EN= IMelraVikGeneratorService implementation. Sends the whole phrase batch to the voice
    /// server in one JWT-authorized HTTP request, retries on failures and unpacks the returned ZIP of WAV files.
    /// =RU= Реализация IMelraVikGeneratorService. Отправляет весь набор фраз на голосовой сервер
    /// одним HTTP-запросом с JWT-авторизацией, повторяет при сбоях и распаковывает полученный ZIP с WAV-файлами.
    /// </summary>	
    public class MelraVikGeneratorService : IMelraVikGeneratorService, IDisposable
    {
        private const string GenerateEndpoint = "api/v1/Phrase/generate";
        /// <summary>
        /// Compared against the highest phrase priority in a batch; any other value gets the
        /// configured timeout uncapped and MaxRetryAttempts.
        /// </summary>
        private const int HighPriority = 2;
        private const int MediumPriority = 1;
        private const int MaxRetryAttempts = 3;
        private const int DefaultTimeoutSec = 30;
        internal const int HighPriorityTimeoutSec = 8;
        private const int MediumPriorityTimeoutSec = 15;
        /// <summary>
        /// High and medium priority both get 2 attempts, against 3 for every other priority.
        /// </summary>
        private const int HighPriorityAttempts = 2;
        private const int MediumPriorityAttempts = 2;

        /// <summary>
        /// Scaled by GetRetryDelayMs as 2^attempt times this value: with 1 s, the waits are 2000 ms
        /// after attempt 1 and 4000 ms after attempt 2.
        /// </summary>
        private static readonly TimeSpan defaultRetryBaseDelay = TimeSpan.FromSeconds(1);

        private readonly AppSettings _appSettings;
        private readonly IPluginLogger _log;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor created the client; Dispose checks it so an injected
        /// client is left to its owner.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private readonly TimeSpan retryBaseDelay;

        /// <param name="appSettings">=EN= The plugin settings instance with the voice server URL and JWT signing key. =RU= Экземпляр AppSettings плагина с URL голосового сервера и ключом подписи JWT.</param>
        /// <param name="log">=EN= Optional logger; lifecycle and failures are written here when provided. =RU= Необязательный логгер; события жизненного цикла и ошибки записываются сюда при его наличии.</param>
        public MelraVikGeneratorService(AppSettings appSettings, IPluginLogger log = null)
            : this(appSettings, httpClient: null, log: log) { }

        /// <param name="appSettings">=EN= The plugin settings instance with the voice server URL and JWT signing key. =RU= Экземпляр AppSettings плагина с URL голосового сервера и ключом подписи JWT.</param>
        /// <param name="httpClient">=EN= Optional injected HttpClient (owned by plugin and reused across calls, or disposed here only when created internally). =RU= Необязательный внедрённый HttpClient (владелец — plugin, переиспользуется между вызовами; или Dispose здесь, только если создан внутри).</param>
        /// <param name="log">=EN= Optional logger; lifecycle and failures are written here when provided. =RU= Необязательный логгер; события жизненного цикла и ошибки записываются сюда при его наличии.</param>
        public MelraVikGeneratorService(AppSettings appSettings, HttpClient httpClient, IPluginLogger log = null, TimeSpan? retryBaseDelay = null)
        {
            this._appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
            // A null argument compares as false here, so it passes the check and falls back to the
            // 1 s default below.
            if (retryBaseDelay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryBaseDelay), retryBaseDelay, "Retry delay must not be negative.");
            }
            this.retryBaseDelay = retryBaseDelay ?? defaultRetryBaseDelay;
            this._ownsHttpClient = httpClient == null;
            // Only the internally created client gets this timeout: PhrasesGenerationTimeoutSec
            // when positive, otherwise 30 s. An injected client keeps whatever timeout it already
            // has.
            this._httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(
                appSettings.PhrasesGenerationTimeoutSec > 0 ? appSettings.PhrasesGenerationTimeoutSec : DefaultTimeoutSec) };
            _log = log;
        }

        /// <summary>
        /// =EN= Generates WAV byte arrays for every phrase in the request in one HTTP round-trip.
        /// =RU= Получает WAV-массивы байт для каждой фразы в запросе одним HTTP-запросом.
        /// </summary>
        public async Task<GeneratePhrasesResult> GeneratePhrasesAsync(GeneratePhrasesRequest request)
        {
            // Started before validation, so totalTime in the logs covers every attempt and every
            // backoff wait.
            var swTotal = Stopwatch.StartNew();

            if (request == null) throw new ArgumentNullException(nameof(request));
            // Rejecting an empty list here also keeps the Max call below from throwing on an empty
            // sequence.
            if (request.Phrases == null || request.Phrases.Count == 0)
                throw new ArgumentException("Phrases collection must not be empty.", nameof(request));

            var baseUrl = _appSettings.EffectiveVoiceServer;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                _log?.Warn("[MelraVikGenerator] VoiceServer is not configured - generation skipped, no audio will be produced.");
                // A missing server address gives the same empty result as a 204 or 409 rather than
                // an exception, so callers only see IsEmpty.
                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
            }

            var configuredTimeoutSec = _appSettings.PhrasesGenerationTimeoutSec > 0
                ? _appSettings.PhrasesGenerationTimeoutSec
                : DefaultTimeoutSec;

            // Example: phrases with priorities 1, 1 and 2 give priority 2. With the default 30 s
            // setting, that means min(30, 8) = 8 s per attempt and 2 attempts.
            var priority = request.Phrases.Max(p => p.Priority);
            var timeoutSec = ResolveTimeoutSec(configuredTimeoutSec, priority);
            var maxAttempts = ResolveMaxAttempts(priority);

            // Overwrites the caller's request object. It is set before serialization, so every
            // attempt in this call sends the same id.
            request.RequestId = Guid.NewGuid();

            var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            _log?.Info("[MelraVikGenerator] Sending batch generate request: " + request.Phrases.Count + " phrase(s), requestId=" + request.RequestId + ", baseUrl=" + baseUrl);
            _log?.Info("[MelraVikGenerator] Request timeout=" + timeoutSec + "s, attempts=" + maxAttempts + ", priority=" + priority + ", payload size=" + json.Length + " chars");
            if (_log != null)
            {
                // Bodies over 2000 characters are cut to the first 2000, with a note giving the
                // full length.
                var requestBody = json.Length <= 2000 ? json : json.Substring(0, 2000) + "... [truncated, total " + json.Length + " chars]";
                _log.Debug("[MelraVikGenerator] Request JSON: " + requestBody);
            }
            if (_log != null)
            {
                // Logs at most five phrases, each text cut to 80 characters, plus a count of the
                // rest.
                var phrasesSummary = string.Join(", ", request.Phrases.Take(5).Select(p => "'" + TruncateText(p.Data, 80) + "' (voice=" + p.VoiceId + ", priority=" + p.Priority + ")"));
                _log.Debug("[MelraVikGenerator] Phrases: " + phrasesSummary + (request.Phrases.Count > 5 ? " ... and " + (request.Phrases.Count - 5) + " more" : ""));
            }

            var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            var endpoint = new Uri(baseUri, GenerateEndpoint);
            _log?.Info("[MelraVikGenerator] POST " + baseUri + GenerateEndpoint + ", requestId=" + request.RequestId);

            // Counts 401 responses across the whole call rather than per attempt, so at most one
            // 401 is replayed.
            var unauthorizedRetries = 0;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                var swAttempt = Stopwatch.StartNew();
                try
                {
                    _log?.Info("[MelraVikGenerator] Attempt " + attempt + "/" + maxAttempts + ", requestId=" + request.RequestId);
                    // A new message and token source are built for every attempt, because an
                    // HttpRequestMessage cannot be sent twice. The token source cancels the send
                    // after timeoutSec, which surfaces as the OperationCanceledException caught
                    // below.
                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint))
                    using (var attemptCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                    {
                        // The token is rebuilt each attempt, so iat is current. A missing signing
                        // key throws InvalidOperationException here, which no catch below handles,
                        // so the call fails on the first attempt without retrying.
                        requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                            "Bearer", GenerateJwtToken(_appSettings.EffectivePluginSigningKey));

                        requestMessage.Headers.Accept.Clear();

                        requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                        using (var response = await _httpClient.SendAsync(requestMessage, attemptCts.Token).ConfigureAwait(false))
                        {
                            swAttempt.Stop();
                            _log?.Info("[MelraVikGenerator] Response: " + (int)response.StatusCode + " " + response.StatusCode + " (attempt " + attempt + "/" + maxAttempts + ", " + swAttempt.ElapsedMilliseconds + "ms), requestId=" + request.RequestId);

                            // 204 means there is nothing to generate; it returns an empty result
                            // with no retry.
                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                _log?.Info("[MelraVikGenerator] 204 No Content — all phrases already exist, requestId=" + request.RequestId + ", totalTime=" + swTotal.ElapsedMilliseconds + "ms");
                                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
                            }

                            if (response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                // The body goes only to the debug log; the error line carries its
                                // length. The exception thrown below is not caught by the catch
                                // blocks, so a 400 is never retried.
                                var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error("[MelraVikGenerator] 400 Bad Request, requestId=" + request.RequestId + ", bodyLength=" + (bodyText?.Length ?? 0));
                                _log?.Debug("[MelraVikGenerator] 400 Bad Request body: " + bodyText);
                                throw new InvalidOperationException("MelraVikGenerator returned 400, requestId=" + request.RequestId);
                            }

                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error("[MelraVikGenerator] 401 Unauthorized - token rejected by " + baseUri + ", requestId=" + request.RequestId + ", bodyLength=" + (bodyText?.Length ?? 0));
                                _log?.Debug("[MelraVikGenerator] 401 Unauthorized body: " + bodyText);

                                // The first 401 steps attempt back before continue increments it,
                                // so the same attempt number is replayed at once with a fresh
                                // token and no delay. Example: with 2 attempts, a 401 on attempt 1
                                // replays attempt 1, and a second 401 on any attempt throws.
                                if (unauthorizedRetries++ < 1)
                                {
                                    attempt--;
                                    continue;
                                }

                                throw new InvalidOperationException(
                                    $"MelraVikGenerator returned 401 (token rejected) for {baseUri}. " +
                                    $"Check PluginSigningKey configuration for this server, requestId={request.RequestId}.");
                            }

                            if (response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error("[MelraVikGenerator] 403 Forbidden - invalid signing key, requestId=" + request.RequestId + ", bodyLength=" + (bodyText?.Length ?? 0));
                                _log?.Debug("[MelraVikGenerator] 403 Forbidden body: " + bodyText);
                                // Like 400, this exception escapes the loop, so a 403 is never
                                // retried.
                                throw new InvalidOperationException("MelraVikGenerator returned 403: invalid signing key. Check PluginSigningKey configuration.");
                            }

                            if (response.StatusCode == HttpStatusCode.Conflict)
                            {
                                var bodyText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Warn("[MelraVikGenerator] 409 Conflict - phrases already being processed, requestId=" + request.RequestId + ", bodyLength=" + (bodyText?.Length ?? 0));
                                _log?.Debug("[MelraVikGenerator] 409 Conflict body: " + bodyText);

                                // A conflict is treated as success with no audio, not as a failure
                                // to retry.
                                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
                            }

                            // Any remaining 2xx status is read as a ZIP archive. A body that is
                            // not a valid ZIP makes ExtractZipEntries throw, and that exception is
                            // not retried.
                            if (response.IsSuccessStatusCode)
                            {
                                var zipBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                                _log?.Info("[MelraVikGenerator] 200 OK — received " + zipBytes.Length + " bytes (ZIP archive), requestId=" + request.RequestId + ", attemptTime=" + swAttempt.ElapsedMilliseconds + "ms");

                                if (_log != null && zipBytes.Length > 0)
                                {
                                    var zipFirstHex = BitConverter.ToString(zipBytes, 0, Math.Min(16, zipBytes.Length));
                                    // For bodies shorter than 16 bytes, both ranges cover the
                                    // whole array: a 10-byte body gives a start of 0 and a count
                                    // of 10.
                                    var zipLastStart = Math.Max(0, zipBytes.Length - 16);
                                    var zipLastHex = BitConverter.ToString(zipBytes, zipLastStart, Math.Min(16, zipBytes.Length - zipLastStart));
                                    _log.Info("[MelraVikGenerator] Response ZIP: first 16 bytes=[" + zipFirstHex + "], last 16 bytes=[" + zipLastHex + "], total size=" + zipBytes.Length);
                                }

                                var audioFiles = ExtractZipEntries(zipBytes);
                                _log?.Info("[MelraVikGenerator] Extracted " + audioFiles.Count + " WAV file(s) from ZIP, requestId=" + request.RequestId + ", totalTime=" + swTotal.ElapsedMilliseconds + "ms");

                                if (_log != null && audioFiles.Count > 0)
                                {
                                    var filesSummary = string.Join(", ", audioFiles.Take(5).Select(kv => kv.Key + " (" + kv.Value.Length + " bytes)"));
                                    _log.Debug("[MelraVikGenerator] Files: " + filesSummary + (audioFiles.Count > 5 ? " ... and " + (audioFiles.Count - 5) + " more" : ""));

                                    foreach (var kvp in audioFiles.Take(3))
                                    {
                                        var wavBytes = kvp.Value;
                                        // Diagnostic only. The offsets assume the canonical
                                        // 44-byte header, where the data size sits at byte 40.
                                        // Files with extra chunks log mismatched sizes, but
                                        // nothing here rejects them.
                                        if (wavBytes.Length >= AudioHelper.WavHeaderSize)
                                        {
                                            var riff = Encoding.ASCII.GetString(wavBytes, 0, 4);
                                            var wave = Encoding.ASCII.GetString(wavBytes, 8, 4);
                                            var dataSizeFromHeader = BitConverter.ToInt32(wavBytes, 40);
                                            var actualDataSize = wavBytes.Length - AudioHelper.WavHeaderSize;
                                            _log.Debug("[MelraVikGenerator] WAV '" + TruncateText(kvp.Key, 60) + "': header=" + riff + "/" + wave + ", headerDataSize=" + dataSizeFromHeader + ", actualDataSize=" + actualDataSize + ", totalSize=" + wavBytes.Length);
                                        }
                                    }
                                }

                                // IsEmpty is true when the archive held no file entries, for
                                // example when it contained only directories.
                                return new GeneratePhrasesResult { AudioFiles = audioFiles, IsEmpty = audioFiles.Count == 0 };
                            }

                            // Every status not handled above, such as 5xx, 404 or 3xx, is retried
                            // with backoff until the attempts run out.
                            var statusCode = (int)response.StatusCode;
                            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _log?.Warn("[MelraVikGenerator] Server error " + statusCode + " (attempt " + attempt + "/" + maxAttempts + ", " + swAttempt.ElapsedMilliseconds + "ms), requestId=" + request.RequestId + ", bodyLength=" + (responseBody?.Length ?? 0));
                            _log?.Debug("[MelraVikGenerator] Server error " + statusCode + " body: " + responseBody);

                            // No wait follows the final attempt; it throws straight away with the
                            // last status code.
                            if (attempt < maxAttempts)
                            {
                                var delayMs = GetRetryDelayMs(attempt);
                                _log?.Info("[MelraVikGenerator] Retrying in " + delayMs + "ms...");
                                await Task.Delay(delayMs).ConfigureAwait(false);
                                continue;
                            }

                            throw new InvalidOperationException(
                                "MelraVikGenerator returned " + statusCode + " after " + maxAttempts + " attempts, requestId=" + request.RequestId + ".");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    swAttempt.Stop();
                    _log?.Warn("[MelraVikGenerator] Timeout after " + timeoutSec + "s (attempt " + attempt + "/" + maxAttempts + ", " + swAttempt.ElapsedMilliseconds + "ms), requestId=" + request.RequestId);
                    if (attempt < maxAttempts)
                    {
                        var delayMs = GetRetryDelayMs(attempt);
                        _log?.Info("[MelraVikGenerator] Retrying in " + delayMs + "ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                        continue;
                    }
                    throw new TimeoutException(
                        "MelraVikGenerator request timed out after " + timeoutSec + "s and " + maxAttempts + " attempts, requestId=" + request.RequestId + ".");
                }
                catch (HttpRequestException ex)
                {
                    swAttempt.Stop();
                    _log?.Error("[MelraVikGenerator] HTTP error (attempt " + attempt + "/" + maxAttempts + ", " + swAttempt.ElapsedMilliseconds + "ms): " + ex.Message + ", requestId=" + request.RequestId);
                    if (attempt < maxAttempts)
                    {
                        var delayMs = GetRetryDelayMs(attempt);
                        _log?.Info("[MelraVikGenerator] Retrying in " + delayMs + "ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                        continue;
                    }
                    throw new InvalidOperationException(
                        "MelraVikGenerator HTTP error after " + maxAttempts + " attempts: " + ex.Message + ", requestId=" + request.RequestId + ".");
                }
            }

            // C# requires a return or throw after the loop. Each final-attempt branch above
            // already returns or throws, and maxAttempts is at least 2.
            swTotal.Stop();
            throw new InvalidOperationException(
                "Unexpected error in MelraVikGenerator, requestId=" + request.RequestId + ", totalTime=" + swTotal.ElapsedMilliseconds + "ms.");
        }

        /// <param name="configuredTimeoutSec">=EN= Configured attempt timeout in seconds. =RU= Настроенный таймаут попытки в секундах.</param>
        /// <param name="priority">=EN= Batch priority (MediumPriority or HighPriority), clamps timeout to an even lower ceiling for high-priority flows. =RU= Приоритет батча (MediumPriority или HighPriority); для высокоприоритетных потоков таймаут ещё жёстче ограничен сверху.</param>
        private static int ResolveTimeoutSec(int configuredTimeoutSec, int priority)
        {
            // Caps rather than replaces the configured value. With 30 s, high gives 8 and medium
            // gives 15; with 5 s, both give 5.
            switch (priority)
            {
                case HighPriority:
                    return Math.Min(configuredTimeoutSec, HighPriorityTimeoutSec);
                case MediumPriority:
                    return Math.Min(configuredTimeoutSec, MediumPriorityTimeoutSec);
                default:
                    return configuredTimeoutSec;
            }
        }

        /// <param name="attempt">=EN= Current attempt number, drives exponential backoff growth. =RU= Номер текущей попытки, определяет экспоненциальный рост задержки.</param>
        private int GetRetryDelayMs(int attempt)
        {
            // Example with a 1 s base: attempt 1 waits 2000 ms and attempt 2 waits 4000 ms.
            // Retries happen only while attempt is below maxAttempts, so high and medium priority
            // only ever wait once. A zero base means no wait at all.
            return (int)(Math.Pow(2.0, attempt) * retryBaseDelay.TotalMilliseconds);
        }

        /// <param name="priority">=EN= Batch priority (MediumPriority or HighPriority), trims retry budget for high-priority flows. =RU= Приоритет батча (MediumPriority или HighPriority); для высокоприоритетных потоков бюджет ретраев урезается.</param>
        private static int ResolveMaxAttempts(int priority)
        {
            // Priorities other than 1 or 2, including 0, get MaxRetryAttempts.
            switch (priority)
            {
                case HighPriority:
                    return HighPriorityAttempts;
                case MediumPriority:
                    return MediumPriorityAttempts;
                default:
                    return MaxRetryAttempts;
            }
        }

        private static string TruncateText(string text, int maxLength)
        {
            // Null or empty text comes back unchanged. Longer text keeps its first maxLength
            // characters plus "...", so 100 characters cut at 80 yield 83.
            if (string.IsNullOrEmpty(text)) return text;
            return text.Length > maxLength ? text.Substring(0, maxLength) + "..." : text;
        }

        /// <summary>
        /// =EN= Extracts every entry from a ZIP byte array into a dictionary keyed by entry name.
        /// =RU= Распаковывает каждую запись ZIP-байтового массива в словарь с ключом-именем записи.
        /// </summary>
        private static Dictionary<string, byte[]> ExtractZipEntries(byte[] zipBytes)
        {
            var result = new Dictionary<string, byte[]>();
            using (var zipStream = new MemoryStream(zipBytes))
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    using (var entryStream = entry.Open())
                    using (var ms = new MemoryStream())
                    {
                        entryStream.CopyTo(ms);
                        // Keyed by FullName, so paths inside the archive are kept. If two entries
                        // share a full name, the later one overwrites the earlier. Each entry is
                        // fully buffered in memory.
                        result[entry.FullName] = ms.ToArray();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// =EN= Builds a HS256 JWT signed with the plugin signing key; the audience is hardcoded to "PLUGIN"
        /// and the subject carries the terminal ID so the server can attribute the work to a caller.
        /// =RU= Формирует HS256-JWT, подписанный ключом плагина; audience жёстко задан как "PLUGIN", а subject
        /// содержит terminal ID, чтобы сервер мог атрибутировать работу вызывателю.
        /// </summary>
        private string GenerateJwtToken(string signingKey)
        {
            if (string.IsNullOrWhiteSpace(signingKey))
                throw new InvalidOperationException("PluginSigningKey is not configured in AppSettings.");

            var header = new Dictionary<string, object>
            {
                ["alg"] = "HS256",
                ["typ"] = "JWT"
            };

            // The token is valid from now until five hours later, as Unix seconds.
            var now = DateTimeOffset.UtcNow;
            var claims = new Dictionary<string, object>
            {
                ["iss"] = "MelraVikGenerator",
                ["aud"] = "PLUGIN",
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddHours(5).ToUnixTimeSeconds(),
                ["sub"] = (_appSettings.TerminalId ?? Guid.Empty).ToString("D"),
                ["user"] = string.Format("PLUGIN {0}", (_appSettings.TerminalId ?? Guid.Empty))
            };

            var headerJson = Newtonsoft.Json.JsonConvert.SerializeObject(header);
            var payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(claims);

            var headerB64 = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
            var payloadB64 = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
            // Compact JWS form: the signature is computed over the exact encoded header and
            // payload text joined by a dot, so the property order in the JSON does not matter to
            // verification.
            var signingInput = headerB64 + "." + payloadB64;
            var signature = Base64UrlEncode(ComputeHmacSha256(signingInput, signingKey));

            return signingInput + "." + signature;
        }

        private static string Base64UrlEncode(byte[] data)
        {
            var base64 = Convert.ToBase64String(data);
            // Base64url without padding, as JWT requires. Stripping "=" and mapping '+' to '-' and
            // '/' to '_' turns "a+b/==" into "a-b_".
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] ComputeHmacSha256(string input, string key)
        {
            // The key string is used as raw UTF-8 bytes, not decoded from Base64 or hex.
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var inputBytes = Encoding.UTF8.GetBytes(input);
            
            using (var hmac = new HMACSHA256(keyBytes))
            {
                return hmac.ComputeHash(inputBytes);
            }
        }

        /// <summary>
        /// =EN= Disposes the internally created HttpClient; no-op when the client was injected by the caller.
        /// =RU= Освобождает внутренне созданный HttpClient; no-op, если клиент предоставлен вызывателем.
        /// </summary>
        public void Dispose()
        {
            // An injected client is never disposed here, so its owner can keep using it after this
            // service is disposed.
            if (_ownsHttpClient)
            {
                _httpClient?.Dispose();
            }
        }
    }
}

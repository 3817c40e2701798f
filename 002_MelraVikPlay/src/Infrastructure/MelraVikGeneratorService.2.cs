/*
 * Sends a batch of phrases to a remote generator service as one JSON POST and returns the
 * generated audio, unpacked from a ZIP reply into a name-to-bytes map. GeneratePhrasesAsync picks
 * a per-attempt timeout and an attempt count from the highest phrase priority, serializes the
 * request once, and then loops over attempts, building a fresh HMAC-SHA256 bearer token for each
 * one. Status codes are sorted into outcomes: empty result (204, 409), immediate failure (400,
 * 403, a second 401), success (other 2xx) or retry with exponential backoff (any other status,
 * timeouts, transport errors). The HttpClient is disposed only when this class created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;
using MelraVik.Play.Models;
using Newtonsoft.Json;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// HTTP BatchGenerate client for MelraVikGenerator API v1.
    /// Sends a PluginJwt-authenticated BatchGenerate request and maps the response:
    /// 200 ZIP archive -> WAV bytes, 204 -> empty result, 400/403 -> explicit error.
    /// </summary>
    public class MelraVikGeneratorService : IMelraVikGeneratorService, IDisposable
    {
        /// <summary>
        /// Relative path, resolved against the configured base URL, which is forced to end in '/'
        /// so this segment is appended rather than replacing the last path segment.
        /// </summary>
        private const string GenerateEndpoint = "api/v1/Phrase/generate";
        /// <summary>
        /// Priority values matched against the highest Priority in a batch; any other value falls
        /// through to the default timeout and attempt count.
        /// </summary>
        private const int HighPriority = 2;
        private const int MediumPriority = 1;
        private const int MaxRetryAttempts = 3;
        private const int DefaultTimeoutSec = 30;
        private const int HighPriorityTimeoutSec = 8;
        private const int MediumPriorityTimeoutSec = 15;
        private const int HighPriorityAttempts = 2;
        private const int MediumPriorityAttempts = 2;
        /// <summary>
        /// Base of the exponential backoff; each wait is 2^attempt times this value.
        /// </summary>
        private static readonly TimeSpan defaultRetryBaseDelay = TimeSpan.FromSeconds(1);

        private readonly AppSettings _appSettings;
        private readonly IPluginLogger _log;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor created the client itself, so Dispose never disposes a
        /// client handed in by the caller.
        /// </summary>
        private readonly bool _ownsHttpClient;
        private readonly TimeSpan retryBaseDelay;

        public MelraVikGeneratorService(AppSettings appSettings, IPluginLogger log = null)
            : this(appSettings, httpClient: null, log, retryBaseDelay: null)
        {
        }

        /// <summary>
        /// The HttpClient and retry delay can be injected; a null client makes the service create
        /// and own one, and a null delay means the 1-second default.
        /// </summary>
        public MelraVikGeneratorService(AppSettings appSettings, HttpClient httpClient, IPluginLogger log = null, TimeSpan? retryBaseDelay = null)
        {
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));

            // A zero delay is accepted and makes retries immediate; only negative values are
            // rejected.
            if (retryBaseDelay is not null && retryBaseDelay.Value < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(retryBaseDelay), retryBaseDelay, "Retry delay must not be negative.");
            }

            this.retryBaseDelay = retryBaseDelay ?? defaultRetryBaseDelay;

            _ownsHttpClient = httpClient == null;
            // An owned client gets the configured generation timeout, or 30 s when that setting is
            // zero or negative; this client-wide timeout applies on top of the per-attempt token
            // created for each request.
            _httpClient = httpClient ?? new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(
                    appSettings.PhrasesGenerationTimeoutSec > 0
                        ? appSettings.PhrasesGenerationTimeoutSec
                        : DefaultTimeoutSec),
            };
            _log = log;
        }

        /// <summary>
        /// Generates phrases via MelraVikGenerator API v1.
        /// Returns <see cref="GeneratePhrasesResult.IsEmpty"/> == true for HTTP 204 (all phrases already exist).
        /// </summary>
        public async Task<GeneratePhrasesResult> GeneratePhrasesAsync(GeneratePhrasesRequest request)
        {
            // Started before validation so the logged totals cover every attempt and backoff wait.
            var swTotal = Stopwatch.StartNew();

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Phrases == null || request.Phrases.Count == 0)
            {
                throw new ArgumentException("Phrases collection must not be empty.", nameof(request));
            }

            // A blank server address is not treated as an error: the caller gets the same empty
            // result as for a 204, with only a warning logged.
            var baseUrl = _appSettings.EffectiveVoiceServer;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                _log?.Warn("[MelraVikGenerator] VoiceServer is not configured - generation skipped, no audio will be produced.");
                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
            }

            // Same fallback rule as in the constructor, so a zero or negative setting means 30
            // seconds.
            var configuredTimeoutSec = _appSettings.PhrasesGenerationTimeoutSec > 0
                ? _appSettings.PhrasesGenerationTimeoutSec
                : DefaultTimeoutSec;

            // The batch is driven by its highest numeric priority; for example, phrases with
            // priorities 0 and 2 with a 30 s setting give a per-attempt timeout of min(30, 8) = 8
            // s and 2 attempts.
            var priority = request.Phrases.Max(p => p.Priority);
            var timeoutSec = ResolveTimeoutSec(configuredTimeoutSec, priority);
            var maxAttempts = ResolveMaxAttempts(priority);

            // Assigns a new id to the caller's request object before serializing, so every attempt
            // in this call sends the same body and id, and each call gets a new one.
            request.RequestId = Guid.NewGuid();
            var json = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
            });

            _log?.Info($"[MelraVikGenerator] Sending batch generate request: {request.Phrases.Count} phrase(s), requestId={request.RequestId}, baseUrl={baseUrl}");
            _log?.Info($"[MelraVikGenerator] Request timeout={timeoutSec}s, attempts={maxAttempts}, priority={priority}, payload size={json.Length} chars");

            // Log request body summary (first 2000 chars)
            if (_log != null)
            {
                // Caps the logged payload at 2000 characters and appends the full length when it
                // cuts.
                var preview = json.Length <= 2000 ? json : json.Substring(0, 2000) + $"... [truncated, total {json.Length} chars]";
                _log.Info($"[MelraVikGenerator] Request JSON: {preview}");
            }

            if (_log != null)
            {
                // Logs at most five phrases, each text cut to 80 characters, and then a count of
                // the rest.
                var phraseInfo = string.Join(", ", request.Phrases.Take(5).Select(p => $"'{TruncateText(p.Data, 80)}' (voice={p.VoiceId}, priority={p.Priority})"));
                _log.Info($"[MelraVikGenerator] Phrases: {phraseInfo}{(request.Phrases.Count > 5 ? $" ... and {request.Phrases.Count - 5} more" : "")}");
            }

            var baseUri = new Uri(baseUrl.TrimEnd('/') + "/");
            _log?.Info($"[MelraVikGenerator] POST {baseUri}{GenerateEndpoint}, requestId={request.RequestId}");

            // Counts 401 responses separately from attempts; only one token refresh is allowed per
            // call.
            int unauthorizedRetries = 0;
            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                var swAttempt = Stopwatch.StartNew();
                try
                {
                    _log?.Info($"[MelraVikGenerator] Attempt {attempt}/{maxAttempts}, requestId={request.RequestId}");

                    // The message and its content are rebuilt per attempt because an
                    // HttpRequestMessage cannot be sent twice.
                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, GenerateEndpoint)))
                    using (var attemptCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                    {
                        // A new token per attempt, so the iat and exp claims are fresh; a missing
                        // signing key throws here, outside the retried exceptions.
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue(
                            "Bearer",
                            GenerateJwtToken(_appSettings.EffectivePluginSigningKey));
                        // Clearing Accept sends no Accept header, leaving the reply format to the
                        // server.
                        requestMessage.Headers.Accept.Clear();
                        requestMessage.Content = new StringContent(json, Encoding.UTF8, "application/json");

                        using (var response = await _httpClient.SendAsync(requestMessage, attemptCts.Token).ConfigureAwait(false))
                        {
                            swAttempt.Stop();
                            _log?.Info($"[MelraVikGenerator] Response: {(int)response.StatusCode} {response.StatusCode} (attempt {attempt}/{maxAttempts}, {swAttempt.ElapsedMilliseconds}ms), requestId={request.RequestId}");

                            // 204 ends the call at once with an empty result and no retry.
                            if (response.StatusCode == HttpStatusCode.NoContent)
                            {
                                _log?.Info($"[MelraVikGenerator] 204 No Content — all phrases already exist, requestId={request.RequestId}, totalTime={swTotal.ElapsedMilliseconds}ms");
                                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
                            }

                            // 400 is treated as a final request error and thrown with the server's
                            // body; it is not retried.
                            if (response.StatusCode == HttpStatusCode.BadRequest)
                            {
                                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error($"[MelraVikGenerator] 400 Bad Request: {body}, requestId={request.RequestId}");
                                throw new InvalidOperationException("MelraVikGenerator returned 400: " + body);
                            }

                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error($"[MelraVikGenerator] 401 Unauthorized - token rejected by {baseUri}, requestId={request.RequestId}. Body: {body}");
                                // The second 401 in one call is final.
                                if (unauthorizedRetries >= 1)
                                {
                                    throw new InvalidOperationException(
                                        $"MelraVikGenerator returned 401 (token rejected) for {baseUri}. " +
                                        "Check PluginSigningKey configuration for this server. " +
                                        $"Body: {body}");
                                }

                                // Retry once with a freshly generated token without consuming an attempt.
                                unauthorizedRetries++;
                                // Undoing the loop increment repeats the same attempt number with
                                // no backoff wait; for example, a 401 on attempt 1 of 2 runs
                                // attempt 1 again with a new token.
                                attempt--;
                                continue;
                            }

                            // 403 fails at once; unlike 401 there is no token refresh.
                            if (response.StatusCode == HttpStatusCode.Forbidden)
                            {
                                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Error($"[MelraVikGenerator] 403 Forbidden — invalid signing key, requestId={request.RequestId}. Body: {body}");
                                throw new InvalidOperationException("MelraVikGenerator returned 403: invalid signing key. Check PluginSigningKey configuration.");
                            }

                            // 409 is mapped to the same empty result as 204, so the caller cannot
                            // tell the two apart from the result alone.
                            if (response.StatusCode == HttpStatusCode.Conflict)
                            {
                                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                _log?.Warn($"[MelraVikGenerator] 409 Conflict — phrases already being processed, requestId={request.RequestId}. Body: {body}");
                                return new GeneratePhrasesResult { AudioFiles = new Dictionary<string, byte[]>(), IsEmpty = true };
                            }

                            // Any 2xx other than 204 is read as a ZIP archive; the 400, 401, 403
                            // and 409 cases above have already returned, thrown or continued.
                            if (response.IsSuccessStatusCode)
                            {
                                var zipBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                                _log?.Info($"[MelraVikGenerator] 200 OK — received {zipBytes.Length} bytes (ZIP archive), requestId={request.RequestId}, attemptTime={swAttempt.ElapsedMilliseconds}ms");

                                // Log first/last bytes of ZIP for debugging deserialization issues
                                if (_log != null && zipBytes.Length > 0)
                                {
                                    // Hex dump of up to 16 bytes from each end; for a 10-byte body
                                    // lastStart is 0 and both dumps show the same 10 bytes.
                                    var firstHex = BitConverter.ToString(zipBytes, 0, Math.Min(16, zipBytes.Length));
                                    var lastStart = Math.Max(0, zipBytes.Length - 16);
                                    var lastHex = BitConverter.ToString(zipBytes, lastStart, Math.Min(16, zipBytes.Length - lastStart));
                                    _log.Info($"[MelraVikGenerator] Response ZIP: first 16 bytes=[{firstHex}], last 16 bytes=[{lastHex}], total size={zipBytes.Length}");
                                }

                                // A body that is not a valid ZIP makes ZipArchive throw an
                                // InvalidDataException, which none of the catch blocks below
                                // handles, so it reaches the caller without a retry.
                                var files = ExtractZipEntries(zipBytes);
                                _log?.Info($"[MelraVikGenerator] Extracted {files.Count} WAV file(s) from ZIP, requestId={request.RequestId}, totalTime={swTotal.ElapsedMilliseconds}ms");

                                if (_log != null && files.Count > 0)
                                {
                                    var fileInfo = string.Join(", ", files.Take(5).Select(kv => $"{kv.Key} ({kv.Value.Length} bytes)"));
                                    _log.Info($"[MelraVikGenerator] Files: {fileInfo}{(files.Count > 5 ? $" ... and {files.Count - 5} more" : "")}");

                                    // Log first WAV header bytes
                                    foreach (var wavFile in files.Take(3))
                                    {
                                        var wavBytes = wavFile.Value;
                                        if (wavBytes.Length >= 44)
                                        {
                                            var wavHeader = Encoding.ASCII.GetString(wavBytes, 0, 4);
                                            var wavFormat = Encoding.ASCII.GetString(wavBytes, 8, 4);
                                            var dataSize = BitConverter.ToInt32(wavBytes, 40);
                                            // Compares the declared data size with the bytes
                                            // actually present after a 44-byte header.
                                            var actualDataSize = wavBytes.Length - 44;
                                            _log.Info($"[MelraVikGenerator] WAV '{TruncateText(wavFile.Key, 60)}': header={wavHeader}/{wavFormat}, headerDataSize={dataSize}, actualDataSize={actualDataSize}, totalSize={wavBytes.Length}");
                                        }
                                    }
                                }

                                return new GeneratePhrasesResult
                                {
                                    AudioFiles = files,
                                    IsEmpty = files.Count == 0,
                                };
                            }

                            // Server error -> retry
                            var statusCode = (int)response.StatusCode;
                            // Reached for every non-success status not handled above, including
                            // 4xx codes such as 404 as well as 5xx.
                            var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            _log?.Warn($"[MelraVikGenerator] Server error {statusCode} (attempt {attempt}/{maxAttempts}, {swAttempt.ElapsedMilliseconds}ms), requestId={request.RequestId}. Body: {errorBody}");

                            if (attempt < maxAttempts)
                            {
                                // Backoff doubles per attempt: with the 1 s base, waits are 2000
                                // ms after attempt 1 and 4000 ms after attempt 2; no wait follows
                                // the last attempt.
                                var delayMs = GetRetryDelayMs(attempt);
                                _log?.Info($"[MelraVikGenerator] Retrying in {delayMs}ms...");
                                await Task.Delay(delayMs).ConfigureAwait(false);
                                continue;
                            }

                            // Thrown from inside the try but as InvalidOperationException, so the
                            // catch blocks below do not intercept it.
                            throw new InvalidOperationException(
                                $"MelraVikGenerator returned {statusCode} after {maxAttempts} attempts, requestId={request.RequestId}. Body: {errorBody}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    swAttempt.Stop();
                    _log?.Warn($"[MelraVikGenerator] Timeout after {timeoutSec}s (attempt {attempt}/{maxAttempts}, {swAttempt.ElapsedMilliseconds}ms), requestId={request.RequestId}");

                    if (attempt < maxAttempts)
                    {
                        var delayMs = GetRetryDelayMs(attempt);
                        _log?.Info($"[MelraVikGenerator] Retrying in {delayMs}ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                        continue;
                    }

                    // Reported as TimeoutException only when the final attempt times out.
                    throw new TimeoutException(
                        $"MelraVikGenerator request timed out after {timeoutSec}s and {maxAttempts} attempts, requestId={request.RequestId}.");
                }
                catch (HttpRequestException ex)
                {
                    swAttempt.Stop();
                    _log?.Error($"[MelraVikGenerator] HTTP error (attempt {attempt}/{maxAttempts}, {swAttempt.ElapsedMilliseconds}ms): {ex.Message}, requestId={request.RequestId}");

                    if (attempt < maxAttempts)
                    {
                        var delayMs = GetRetryDelayMs(attempt);
                        _log?.Info($"[MelraVikGenerator] Retrying in {delayMs}ms...");
                        await Task.Delay(delayMs).ConfigureAwait(false);
                        continue;
                    }

                    throw new InvalidOperationException(
                        $"MelraVikGenerator HTTP error after {maxAttempts} attempts: {ex.Message}, requestId={request.RequestId}.");
                }
            }

            // The loop returns or throws in every branch, so this statement only completes the
            // method's code paths for the compiler.
            swTotal.Stop();
            throw new InvalidOperationException(
                $"Unexpected error in MelraVikGenerator, requestId={request.RequestId}, totalTime={swTotal.ElapsedMilliseconds}ms.");
        }

        /// <summary>
        /// Priority caps the configured timeout but never raises it; for example, configured 5 s
        /// with priority 1 gives min(5, 15) = 5 s.
        /// </summary>
        private static int ResolveTimeoutSec(int configuredTimeoutSec, int priority)
        {
            return priority switch
            {
                HighPriority => Math.Min(configuredTimeoutSec, HighPriorityTimeoutSec),
                MediumPriority => Math.Min(configuredTimeoutSec, MediumPriorityTimeoutSec),
                _ => configuredTimeoutSec,
            };
        }

        private int GetRetryDelayMs(int attempt)
        {
            // Computed as a double and cast to int, so a very large base delay can exceed the int
            // range in the cast.
            return (int)(Math.Pow(2, attempt) * retryBaseDelay.TotalMilliseconds);
        }

        /// <summary>
        /// High and medium priority batches get 2 attempts; every other priority value gets 3.
        /// </summary>
        private static int ResolveMaxAttempts(int priority)
        {
            return priority switch
            {
                HighPriority => HighPriorityAttempts,
                MediumPriority => MediumPriorityAttempts,
                _ => MaxRetryAttempts,
            };
        }

        /// <summary>
        /// Null and empty strings pass through unchanged; a cut string has length maxLength + 3
        /// because of the appended "...".
        /// </summary>
        private static string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            if (text.Length > maxLength)
            {
                return text.Substring(0, maxLength) + "...";
            }
            return text;
        }

        /// <summary>
        /// Every non-directory entry is buffered fully in memory, whatever its extension; keys are
        /// the full in-archive path, and a repeated path overwrites the earlier entry.
        /// </summary>
        private static Dictionary<string, byte[]> ExtractZipEntries(byte[] zipBytes)
        {
            var result = new Dictionary<string, byte[]>();

            using (var ms = new MemoryStream(zipBytes))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // Directory entries end in '/', so their Name (the part after the last slash)
                    // is empty.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        continue; // directory entry
                    }

                    using (var entryStream = entry.Open())
                    using (var entryMs = new MemoryStream())
                    {
                        entryStream.CopyTo(entryMs);
                        result[entry.FullName] = entryMs.ToArray();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a compact JWT by hand: base64url header and payload joined by '.', signed with
        /// HMAC-SHA256 over that exact string using the UTF-8 key bytes.
        /// </summary>
        private string GenerateJwtToken(string signingKey)
        {
            if (string.IsNullOrWhiteSpace(signingKey))
            {
                throw new InvalidOperationException("PluginSigningKey is not configured in AppSettings.");
            }

            var header = new Dictionary<string, object>
            {
                ["alg"] = "HS256",
                ["typ"] = "JWT",
            };

            // Issued-at and a five-hour expiry in Unix seconds; a new token is made for each
            // attempt.
            var now = DateTimeOffset.UtcNow;
            var payload = new Dictionary<string, object>
            {
                ["iss"] = "MelraVikGenerator",
                ["aud"] = "PLUGIN",
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddHours(5).ToUnixTimeSeconds(),
                ["sub"] = (_appSettings.TerminalId ?? Guid.Empty).ToString("D"),
                ["user"] = $"PLUGIN {(_appSettings.TerminalId ?? Guid.Empty)}",
            };

            var headerJson = JsonConvert.SerializeObject(header);
            var payloadJson = JsonConvert.SerializeObject(payload);

            var encodedHeader = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
            var encodedPayload = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));

            var unsignedToken = encodedHeader + "." + encodedPayload;
            var signature = ComputeHmacSha256(unsignedToken, signingKey);
            var encodedSignature = Base64UrlEncode(signature);

            return unsignedToken + "." + encodedSignature;
        }

        /// <summary>
        /// Base64url per JWT: standard Base64 with padding removed and '+' and '/' replaced by '-'
        /// and '_'.
        /// </summary>
        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        private static byte[] ComputeHmacSha256(string input, string key)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var inputBytes = Encoding.UTF8.GetBytes(input);

            using (var hmac = new HMACSHA256(keyBytes))
            {
                return hmac.ComputeHash(inputBytes);
            }
        }

        /// <summary>
        /// Leaves an injected HttpClient untouched, since its lifetime belongs to the caller.
        /// </summary>
        public void Dispose()
        {
            if (_ownsHttpClient)
            {
                _httpClient?.Dispose();
            }
        }
    }
}

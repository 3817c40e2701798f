/*
 * Asks a Front API module to play a sound by calling its external "PlaySound" operation, and
 * tracks which modules currently offer that operation. Subclasses fill a registry of module ids
 * from discovery snapshots and change events. Both go through one lock and a version counter, so a
 * snapshot taken before an event cannot overwrite that event. Calls send camelCase JSON, are
 * bounded by a timeout and are retried with exponential backoff only on network problems. Every
 * failure becomes a PlaySoundResponse with an error code. Per-display semaphores and
 * WaitPlaybackEndAsync let callers hold a display until a phrase has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelraVik.Common.Models;
using MelraVik.Play.Helpers;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Data.Organization;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Общая логика транспорта PlaySound для платформозависимых слоёв Front Api.
    /// <para>
    /// Наследники реализуют обработку discovery/changed и учёт регистраций;
    /// базовый класс вызывает PlaySound и возвращает стандартный контракт <see cref="PlaySoundResponse"/>.
    /// </para>
    /// </summary>
    public abstract class PlaySoundServiceBase
    {
        protected const string PlaySoundOperationName = "PlaySound";
        protected const string OperationNotRegisteredErrorCode = "OperationNotRegistered";
        /// <summary>
        /// How many times DiscoverOperations polls again when a change event makes the snapshot
        /// stale before it gives up on applying it.
        /// </summary>
        private const int DiscoverySnapshotAttempts = 3;

        /// <summary>
        /// Used both to serialize the request and to parse the response, so property names are
        /// camelCase in both directions.
        /// </summary>
        protected static readonly JsonSerializerSettings PlaySoundJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Added to the measured sound length so the next phrase does not start right at the end of
        /// the previous one.
        /// </summary>
        private static readonly TimeSpan PlaybackTailGap = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan MaxPlaybackWait = TimeSpan.FromSeconds(60);

        protected readonly IPluginLogger _log;
        /// <summary>
        /// If this is zero or negative, the retry loop never runs and the call returns CallFailed
        /// with the default message.
        /// </summary>
        private readonly int callRetryCount;
        /// <summary>
        /// One semaphore per normalized display code; entries are never removed, so the dictionary
        /// grows with each distinct display.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> playbackLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Used as a concurrent set of module ids; the byte value carries nothing.
        /// </summary>
        protected readonly ConcurrentDictionary<int, byte> registeredModuleIds =
            new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Guards the version increment and all registry updates, so each event and each applied
        /// snapshot happens as one step.
        /// </summary>
        protected readonly object registrationSync = new object();
        /// <summary>
        /// Incremented under registrationSync for every tracked change event; read without the lock
        /// through the volatile property.
        /// </summary>
        private int operationEventsVersion;
        /// <summary>
        /// 0 or 1 flag: only the first "not registered" skip after a reset is logged as first-time.
        /// </summary>
        private int playSoundSkipLogged;

        protected PlaySoundServiceBase(IPluginLogger log, int callRetryCount, int callTimeoutSeconds)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            this.callRetryCount = callRetryCount;
            CallTimeoutSeconds = callTimeoutSeconds;
        }

        protected int CallTimeoutSeconds { get; }

        /// <summary>
        /// Volatile read so callers outside the lock see the latest event count.
        /// </summary>
        protected int OperationEventsVersion
        {
            get { return Volatile.Read(ref operationEventsVersion); }
        }

        /// <summary>Имя продукта для логов.</summary>
        protected abstract string ProductName { get; }

        /// <summary>Имя сервиса, у которого вызывается PlaySound.</summary>
        protected abstract string PlaySoundServiceName { get; }

        /// <summary>Опрос GetExternalOperations; по умолчанию <see cref="PluginContext.Operations"/>.</summary>
        protected virtual IEnumerable<(int moduleId, string serviceName, string operationName)>
            GetExternalOperations()
        {
            return PluginContext.Operations.GetExternalOperations();
        }

        /// <summary>
        /// Снимок внешних операций + применение в регистр под одной блокировкой с событиями;
        /// при живом <c>ExternalOperationChanged</c> снимок устаревает — повторяем опрос.
        /// </summary>
        protected bool DiscoverOperations()
        {
            _log.Debug($"[{ProductName}] Discovery: GetExternalOperations() ...");
            try
            {
                for (int attempt = 0; attempt < DiscoverySnapshotAttempts; attempt++)
                {
                    // The version is taken before polling, e.g. 4. If an event arrives during the
                    // poll and raises it to 5, the snapshot may predate that event, so it is
                    // discarded and the list is taken again.
                    int versionAtRequest = OperationEventsVersion;
                    var operations = GetExternalOperations().ToList();
                    lock (registrationSync)
                    {
                        // Comparing and applying inside the same lock means no event can slip in
                        // between the check and the update.
                        if (operationEventsVersion == versionAtRequest)
                        {
                            ApplyDiscoveredOperations(operations);
                            return true;
                        }
                    }

                    _log.Debug($"[{ProductName}] Discovery result is older than ExternalOperationChanged, taking the list again");
                }

                // After all attempts were stale the registry is left as the events made it, and
                // the method still reports success.
                _log.Debug($"[{ProductName}] Discovery result is not applied: ExternalOperationChanged keeps coming");
                return true;
            }
            catch (Exception ex)
            {
                // Failures in polling or in the subclass's apply step are logged and reported as
                // false.
                _log.Error($"[{ProductName}] Error discovering devices: " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>Событие <c>ExternalOperationChanged</c>: фильтр, версия снимка, применение в регистр.</summary>
        public void OnExternalOperationChanged(ExternalOperationChangedEventArgs args)
        {
            // Only events for the configured service pass, compared case-insensitively; null args
            // are ignored.
            if (args == null || !string.Equals(args.ServiceName, PlaySoundServiceName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!IsTrackedOperation(args.OperationName))
            {
                return;
            }

            lock (registrationSync)
            {
                // The bump comes before the apply, both under the lock, so any discovery that
                // captured the old version will reject its snapshot.
                operationEventsVersion++;
                ApplyOperationChanged(args);
            }
        }

        /// <summary>Проверка регистрации PlaySound на указанном модуле (или на любом, если модуль не задан).</summary>
        protected bool IsPlaySoundRegistered(int? moduleId, string route)
        {
            // With no module given, any registered module is enough.
            bool registered = moduleId.HasValue
                ? registeredModuleIds.ContainsKey(moduleId.Value)
                : !registeredModuleIds.IsEmpty;
            if (registered)
            {
                return true;
            }

            // Exchange returns the old flag, so only the first caller after
            // ResetNotRegisteredLogged gets firstTime = true.
            LogNotRegistered(route, Interlocked.Exchange(ref playSoundSkipLogged, 1) == 0);
            return false;
        }

        protected void ResetNotRegisteredLogged()
        {
            Interlocked.Exchange(ref playSoundSkipLogged, 0);
        }

        protected static bool IsOperationNotRegistered(PlaySoundResponse response)
        {
            // Matched ordinally and case-sensitively, unlike the Timeout check below, which
            // ignores case.
            return response != null
                && string.Equals(response.ErrorCode, OperationNotRegisteredErrorCode, StringComparison.Ordinal);
        }

        /// <summary>Ответ с кодом ошибки Timeout.</summary>
        protected static bool IsTimeout(PlaySoundResponse response)
        {
            return response != null
                && string.Equals(response.ErrorCode, "Timeout", StringComparison.OrdinalIgnoreCase);
        }

        protected static string GetPlaybackLockKey(string displayCode)
        {
            // Makes " d1 " and "D1" share a lock; null becomes the empty key.
            return (displayCode ?? string.Empty).Trim().ToUpperInvariant();
        }

        protected SemaphoreSlim GetPlaybackLock(string key)
        {
            // Every caller with the same key gets the same single-slot semaphore; the caller must
            // release what it acquires.
            return playbackLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        }

        protected virtual TimeSpan GetSoundDuration(string soundFilePath)
        {
            // An unreadable or unknown file gives zero, which makes WaitPlaybackEndAsync return at
            // once.
            return AudioDurationHelper.TryGetDuration(soundFilePath) ?? TimeSpan.Zero;
        }

        protected async Task WaitPlaybackEndAsync(string soundFilePath, CancellationToken cancellationToken)
        {
            TimeSpan duration = GetSoundDuration(soundFilePath);
            if (duration <= TimeSpan.Zero)
            {
                return;
            }

            // For example, 3.2 s of audio gives a 3.45 s wait; a 70 s file is capped at 60 s.
            TimeSpan wait = duration + PlaybackTailGap;
            if (wait > MaxPlaybackWait)
            {
                wait = MaxPlaybackWait;
            }

            _log.Info($"[{ProductName}] Next phrase on the same display will be sent after {wait.TotalSeconds:F2} s");
            // Cancellation ends the wait early by throwing.
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
        }

        /// <param name="displayId">DisplayId в строковом виде.</param>
        protected virtual async Task<PlaySoundResponse> CallPlaySoundAsync(
            int moduleId,
            string displayId,
            string code,
            string soundFilePath,
            ArrivalsOrderContext context,
            ITerminal terminal,
            CancellationToken cancellationToken)
        {
            // With no context, both order ids are sent as null.
            var request = new PlaySoundRequest
            {
                SoundFilePath = soundFilePath,
                DisplayId = displayId,
                Code = code,
                OrderId = context?.OrderId,
                KitchenOrderId = context?.KitchenOrderId
            };

            // Serialized once and reused for every attempt.
            string requestJson = JsonConvert.SerializeObject(request, PlaySoundJsonSettings);
            Exception lastException = null;

            for (int attempt = 0; attempt < callRetryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (attempt > 0)
                {
                    // The first retry waits 500 ms, then 1000, 2000 and 4000 ms, and every later
                    // retry waits 8000 ms.
                    int delayMs = GetExponentialDelayMs(attempt);
                    _log.Info($"[{ProductName}] Retry {attempt + 1}/{callRetryCount} in {delayMs} ms ...");
                    await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
                }

                // Captured before the call so the subclass can tell whether a change event arrived
                // while the call was running.
                int eventsVersion = OperationEventsVersion;
                try
                {
                    // The Front API call is synchronous; running it on the thread pool lets it
                    // race against the timer below.
                    var callTask = Task.Run(() => InvokePlaySoundOperation(moduleId, requestJson, terminal));
                    // Cancelling the token also ends the timer task, so cancellation takes the
                    // same branch as a timeout.
                    Task completedTask = await Task
                        .WhenAny(callTask, Task.Delay(TimeSpan.FromSeconds(CallTimeoutSeconds), cancellationToken))
                        .ConfigureAwait(false);

                    if (completedTask != callTask)
                    {
                        // The abandoned call keeps running; this continuation reads its exception
                        // so a later fault is not left unobserved.
                        callTask.ContinueWith(
                            t => t.Exception,
                            TaskContinuationOptions.NotOnRanToCompletion
                            | TaskContinuationOptions.NotOnCanceled
                            | TaskContinuationOptions.ExecuteSynchronously);
                        // Cancellation throws here; only a real timeout goes on to the Timeout
                        // response, which is not retried.
                        cancellationToken.ThrowIfCancellationRequested();

                        LogPlaybackTimeout(moduleId, displayId, code);
                        return new PlaySoundResponse
                        {
                            Accepted = false,
                            ErrorCode = "Timeout",
                            ErrorMessage = "VoiceTimeout exceeded"
                        };
                    }

                    // Returns the result or rethrows the call's exception into the catch clauses
                    // below.
                    string responseJson = await callTask.ConfigureAwait(false);
                    // An empty reply is final and is not retried.
                    if (string.IsNullOrEmpty(responseJson))
                    {
                        _log.Warn($"[{ProductName}] Empty response from {ProductName} (moduleId={moduleId}, displayCode={displayId})");
                        return new PlaySoundResponse
                        {
                            Accepted = false,
                            ErrorCode = "EmptyResponse",
                            ErrorMessage = $"Empty response from {ProductName}"
                        };
                    }

                    try
                    {
                        return JsonConvert.DeserializeObject<PlaySoundResponse>(responseJson, PlaySoundJsonSettings);
                    }
                    catch (JsonException jsonEx)
                    {
                        _log.Warn($"[{ProductName}] Failed to parse {ProductName} response (moduleId={moduleId}, displayCode={displayId}, error={jsonEx.GetType().Name})");
                        _log.Debug($"[{ProductName}] Response that failed to parse (moduleId={moduleId}, displayCode={displayId}): {jsonEx.Message}; response: {responseJson}");
                        return new PlaySoundResponse
                        {
                            Accepted = false,
                            ErrorCode = "ParseError",
                            ErrorMessage = "Failed to parse response"
                        };
                    }
                }
                catch (ExternalOperationCallingException ex) when (ex.Reason == ExternalOperationCallingExceptionReason.OperationNotRegistered)
                {
                    // The version captured before this attempt lets the subclass skip its update
                    // if an event has changed the registry since.
                    OnOperationNotRegisteredOnCall(moduleId, eventsVersion);
                    return new PlaySoundResponse
                    {
                        Accepted = false,
                        ErrorCode = OperationNotRegisteredErrorCode,
                        ErrorMessage = ex.Message
                    };
                }
                catch (ExternalOperationCallingException ex) when (ex.Reason == ExternalOperationCallingExceptionReason.NetworkProblem)
                {
                    // Only network problems are retried; the loop continues to the next attempt
                    // after the backoff delay.
                    lastException = ex;
                    _log.Warn($"[{ProductName}] NetworkProblem while calling PlaySound (attempt {attempt + 1}/{callRetryCount}): {ex.Message}");
                }
                catch (ExternalOperationCallingException ex)
                {
                    // Any other calling failure ends the loop without retrying.
                    lastException = ex;
                    _log.Error($"[{ProductName}] PlaySound call error (OperationFailed): " + ex.Message);
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    lastException = ex;
                    _log.Error($"[{ProductName}] Unexpected error while calling PlaySound: " + ex.Message, ex);
                    break;
                }
            }

            // Reached when retries are used up or a failure ended the loop; it carries the last
            // error message if there is one.
            return new PlaySoundResponse
            {
                Accepted = false,
                ErrorCode = "CallFailed",
                ErrorMessage = lastException?.Message ?? "Failed to call PlaySound"
            };
        }

        /// <summary>Экспоненциальная задержка между попытками: от 500 мс, не более 8 с.</summary>
        private static int GetExponentialDelayMs(int attempt)
        {
            // Called only for attempt ≥ 1, so attempt 1 gives 500 × 2⁰ = 500 ms.
            return (int)Math.Min(500 * Math.Pow(2, attempt - 1), 8000);
        }

        /// <summary>Вызов внешней операции PlaySound через Front Api.</summary>
        protected virtual string InvokePlaySoundOperation(int moduleId, string request, ITerminal terminal)
        {
            // Blocks until the module answers; request and response are both JSON strings.
            return PluginContext.Operations.CallExternalOperation<string, string>(
                moduleId,
                PlaySoundServiceName,
                PlaySoundOperationName,
                request,
                terminal);
        }

        /// <summary>
        /// Hooks each subclass supplies: which operation names count, how snapshots and events
        /// update registeredModuleIds, and how skips and timeouts are logged.
        /// </summary>
        protected abstract bool IsTrackedOperation(string operationName);
        protected abstract void ApplyDiscoveredOperations(List<(int moduleId, string serviceName, string operationName)> operations);
        protected abstract void ApplyOperationChanged(ExternalOperationChangedEventArgs args);
        protected abstract void LogNotRegistered(string route, bool firstTime);
        protected abstract void LogPlaybackTimeout(int moduleId, string displayId, string code);
        /// <summary>
        /// Called when a call reports the operation as unregistered, with the event version taken
        /// before that attempt.
        /// </summary>
        protected abstract void OnOperationNotRegisteredOnCall(int moduleId, int eventsVersion);
    }
}

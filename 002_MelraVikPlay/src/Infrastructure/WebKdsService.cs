/*
 * Sends one sound file to a set of WebKDS screens through the external PlaySound operation, and
 * tracks whether that operation is registered under the fixed ModuleId. The registration state is
 * the ModuleId key in the inherited registeredModuleIds. Startup discovery and
 * ExternalOperationChanged events add or remove that key. A "not registered" answer during a call
 * also removes it, unless an operation event arrived in the meantime. PlayOnScreensAsync cleans
 * the screen list and runs one PlayOnScreenAsync per screen in parallel; each holds that screen's
 * lock through the call and, when the sound is accepted, for the file's playback time. Stop
 * cancels all waits and makes IsPlaySoundAvailable return false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using MelraVik.Common.Models;
using MelraVik.Play.Interfaces;

namespace MelraVik.Play.Infrastructure
{
    /// <summary>
    /// Сервис отправки звука на экраны WebKDS через внешнюю операцию PlaySound.
    /// Экранов может быть несколько. Вызовы к разным экранам не блокируют друг друга,
    /// а вызовы к одному экрану идут по очереди: блокировку на экран даёт база
    /// (PlaySoundServiceBase). ModuleId WebKDS задан константой. Пока операция
    /// не зарегистрирована, экраны не вызываются.
    /// </summary>
    public class WebKdsService : PlaySoundServiceBase
    {
        /// <summary>Имя внешнего сервиса, который регистрирует WebKDS.</summary>
        public const string ServiceName = "Brarovo.Front.Api.WebKDS";

        /// <summary>Константный PluginModuleId внешнего сервиса WebKDS.</summary>
        public const int ModuleId = 21093601;

        public const string DeviceTypeName = "webkds";

        /// <summary>Нижняя граница таймаута вызова PlaySound (в сек.).</summary>
        public const int MinCallTimeoutSeconds = 4;

        /// <summary>Чужой moduleId по этой регистрации логируется один раз за запуск.</summary>
        private int foreignModuleLogged;

        /// <summary>Код, который подставляется в лог вместо пустого кода отказа.</summary>
        private const string NoErrorCode = "<none>";

        /// <summary>Обработчики, для которых WebKDS не нашёл ни одного экрана — warn один раз.</summary>
        private readonly ConcurrentDictionary<Guid, byte> handlersWithoutScreensLogged = new ConcurrentDictionary<Guid, byte>();

        /// <summary>Экраны, отдавшие ExternalSoundDisabled — до принятого звука их отказ логируется Debug.</summary>
        private readonly ConcurrentDictionary<string, byte> screensWithSoundDisabledLogged =
            new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Источник отмены внутренних ожиданий: после остановки плагина вызов
        /// не ждёт до общего таймаута.
        /// </summary>
        private readonly CancellationTokenSource stopSource = new CancellationTokenSource();

        /// <summary>
        /// The call timeout passed to the base is never below MinCallTimeoutSeconds: a configured 2
        /// s becomes 4 s, while 10 s stays 10 s.
        /// </summary>
        public WebKdsService(IPluginLogger log, int voiceTimeoutSeconds)
            : base(log, 1, Math.Max(voiceTimeoutSeconds, MinCallTimeoutSeconds))
        {
        }

        /// <summary>
        /// Определяет при старте плагина, зарегистрирована ли операция PlaySound.
        /// </summary>
        public void DiscoverOnStartup()
        {
            // Registration can also arrive or disappear later through ApplyOperationChanged, so
            // the result of this call holds only until the next operation event.
            DiscoverOperations();
        }

        protected override string ProductName => "WebKDS";
        protected override string PlaySoundServiceName => ServiceName;

        protected override bool IsTrackedOperation(string operationName)
        {
            // Names match case-insensitively, so "playsound" and "PlaySound" are both tracked.
            return string.Equals(operationName, PlaySoundOperationName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works from a full list of operations. An entry with the right service and operation but
        /// another module id is only logged. ModuleId counts as registered only if at least one
        /// entry carries it exactly; otherwise any earlier registration is removed.
        /// </summary>
        protected override void ApplyDiscoveredOperations(List<(int moduleId, string serviceName, string operationName)> operations)
        {
            var found = false;
            foreach (var operation in operations)
            {
                // Entries for other services or other operations are skipped without any log.
                if (!string.Equals(operation.serviceName, ServiceName, StringComparison.OrdinalIgnoreCase)
                    || !IsTrackedOperation(operation.operationName))
                {
                    continue;
                }

                if (operation.moduleId == ModuleId)
                {
                    found = true;
                }
                else
                {
                    // A matching operation under another module id never counts as registered.
                    LogForeignModule(operation.moduleId);
                }
            }

            if (found)
            {
                // The indexer adds or overwrites, so repeated discovery of the same registration
                // leaves a single key.
                registeredModuleIds[ModuleId] = 0;
                ResetNotRegisteredLogged();
                _log.Info($"[WebKDS] {PlaySoundOperationName} is registered: pluginModuleId={ModuleId}");
            }
            else
            {
                // TryRemove is a no-op when the key is absent, so reporting "not registered" twice
                // does not fail.
                registeredModuleIds.TryRemove(ModuleId, out _);
                _log.Info("[WebKDS] PlaySound is not registered: WebKDS screens are not called until it registers it");
            }
        }

        protected override void ApplyOperationChanged(ExternalOperationChangedEventArgs args)
        {
            // Events for another module id are logged once and never change the WebKDS
            // registration; for ModuleId the Registered flag alone decides whether the key is
            // added or removed.
            if (args.PluginModuleId != ModuleId)
            {
                LogForeignModule(args.PluginModuleId);
                return;
            }

            if (args.Registered)
            {
                registeredModuleIds[ModuleId] = 0;
                ResetNotRegisteredLogged();
                _log.Info($"[WebKDS] ExternalOperationChanged: operation registered, pluginModuleId={ModuleId}");
            }
            else
            {
                registeredModuleIds.TryRemove(ModuleId, out _);
                _log.Info($"[WebKDS] ExternalOperationChanged: operation removed, pluginModuleId={ModuleId}");
            }
        }

        private void LogForeignModule(int pluginModuleId)
        {
            // Interlocked.Exchange returns the old value, so only the first caller on any thread
            // sees 0 and logs. Later foreign ids, even different ones, stay silent for the
            // lifetime of this instance.
            if (Interlocked.Exchange(ref foreignModuleLogged, 1) == 0)
            {
                _log.Info($"[WebKDS] {PlaySoundOperationName} of service {ServiceName} is registered by pluginModuleId={pluginModuleId}, " +
                          $"not by the expected {ModuleId}: ignored");
            }
        }

        protected override void LogNotRegistered(string route, bool firstTime)
        {
            // The caller decides firstTime: the first report goes to Info and repeats go to Debug.
            if (firstTime)
            {
                _log.Info($"[WebKDS] PlaySound is not registered ({route}): WebKDS screens are not called until it registers it");
            }
            else
            {
                _log.Debug($"[WebKDS] PlaySound is not registered ({route})");
            }
        }

        protected override void LogPlaybackTimeout(int moduleId, string displayId, string code)
        {
            // Logged at Warn; the message says WebKDS may still play the sound later and that the
            // local speaker is not used instead.
            _log.Warn($"[WebKDS] Playback timeout (timeout={CallTimeoutSeconds} s, moduleId={moduleId}, displayId={displayId}) - " +
                      "WebKDS may play it later, local speaker is not used");
        }

        /// <summary>
        /// Compares eventsVersion with the current OperationEventsVersion. The log text treats a
        /// mismatch, for example 5 against 6, as an ExternalOperationChanged that came during the
        /// call; the state from that event is then kept and the key is not removed.
        /// </summary>
        protected override void OnOperationNotRegisteredOnCall(int moduleId, int eventsVersion)
        {
            // The version check and the removal form one step under registrationSync.
            lock (registrationSync)
            {
                if (OperationEventsVersion != eventsVersion)
                {
                    _log.Debug($"[WebKDS] {PlaySoundOperationName} operation is not registered (moduleId={moduleId}), " +
                               "but ExternalOperationChanged came during the call: the registration state from that event is kept");
                    return;
                }

                registeredModuleIds.TryRemove(moduleId, out _);
            }

            _log.Info($"[WebKDS] {PlaySoundOperationName} operation is not registered (moduleId={moduleId}): " +
                      "WebKDS is not called until it registers it");
        }

        /// <summary>
        /// Дешёвая проверка для UI: без вызова внешней операции.
        /// После Stop() плагин считается недоступным.
        /// </summary>
        public bool IsPlaySoundAvailable(Guid handlerId)
        {
            // No external call is made; after Stop the result is false whatever the registration
            // state.
            return !stopSource.IsCancellationRequested
                && IsPlaySoundRegistered(null, $"handler '{handlerId}'");
        }

        /// <summary>
        /// Отменяет все внутренние ожидания сервиса.
        /// </summary>
        public void Stop()
        {
            // stopSource is never reset, so after Stop this instance stays stopped.
            stopSource.Cancel();
        }

        /// <summary>
        /// Отправляет один файл на все переданные экраны одновременно.
        /// Вызовы к одному экрану идут по очереди, к разным экранам — параллельно.
        /// </summary>
        public async Task PlayOnScreensAsync(
            string soundFilePath,
            Guid handlerId,
            ArrivalsOrderContext context,
            IReadOnlyCollection<string> screenIds,
            CancellationToken callerToken = default(CancellationToken))
        {
            // Linking lets either Stop or the caller's token cancel every wait; the using disposes
            // the link once all screens finish.
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token, callerToken))
            {
                // Neither cancellation nor other failures reach the caller: they are logged, and
                // the method completes normally.
                try
                {
                    var cancellationToken = linkedSource.Token;
                    // A request that is already canceled ends here and is logged at Debug by the
                    // catch below.
                    cancellationToken.ThrowIfCancellationRequested();

                    // One check for the whole batch with no module id; each screen checks again
                    // with ModuleId just before its own call.
                    if (!IsPlaySoundRegistered(null, $"handler '{handlerId}'"))
                    {
                        return;
                    }

                    // Blank ids are dropped, the rest are trimmed and deduplicated
                    // case-insensitively. For example, [" A1 ", "a1", "", "B2"] becomes ["A1",
                    // "B2"], so no screen gets the same sound twice.
                    var screens = (screenIds ?? Enumerable.Empty<string>())
                        .Where(id => !string.IsNullOrWhiteSpace(id))
                        .Select(id => id.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (screens.Count == 0)
                    {
                        // TryAdd succeeds only once per handler, so each handler warns once and
                        // logs later misses at Debug.
                        if (handlersWithoutScreensLogged.TryAdd(handlerId, 0))
                        {
                            _log.Warn($"[WebKDS] No WebKDS screen found for handler '{handlerId}': the sound is not sent");
                        }
                        else
                        {
                            _log.Debug($"[WebKDS] No WebKDS screen found for handler '{handlerId}'");
                        }
                        return;
                    }

                    // All screens start together; a busy or slow screen delays only the completion
                    // of this method, not the other screens' calls.
                    await Task.WhenAll(screens.Select(screen =>
                        PlayOnScreenAsync(screen, soundFilePath, handlerId, context, cancellationToken))).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _log.Debug($"[WebKDS] Playback on screens is canceled (handler '{handlerId}')");
                }
                catch (Exception ex)
                {
                    _log.Error($"[WebKDS] Unexpected error while sending the sound to screens (handler '{handlerId}'): {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Errors other than cancellation are logged here and stay local to this screen, so one
        /// failing screen does not stop the others.
        /// </summary>
        private async Task PlayOnScreenAsync(
            string screenId,
            string soundFilePath,
            Guid handlerId,
            ArrivalsOrderContext context,
            CancellationToken cancellationToken)
        {
            var route = $"handler '{handlerId}', screen '{screenId}'";

            // Одна фраза на экран за раз: блокировка удерживается до конца проигрывания.
            var playbackLock = GetPlaybackLock(PlaySoundServiceBase.GetPlaybackLockKey(screenId));
            var lockWait = System.Diagnostics.Stopwatch.StartNew();
            // The wait is outside the try: if it is canceled, the lock was never taken and the
            // finally does not release it.
            await playbackLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            lockWait.Stop();
            // A wait of 50 ms or more means an earlier phrase was holding the screen, and it is
            // logged at Info.
            if (lockWait.ElapsedMilliseconds >= 50)
            {
                _log.Info($"[WebKDS] Previous phrase is still playing on screen '{screenId}', waited {lockWait.ElapsedMilliseconds} ms");
            }

            try
            {
                // A Stop that came during a possibly long lock wait ends this screen's work before
                // the external call.
                stopSource.Token.ThrowIfCancellationRequested();

                // Checked again per screen because registration may have been removed while this
                // call waited for the lock.
                if (!IsPlaySoundRegistered(ModuleId, route))
                {
                    return;
                }

                var response = await CallPlaySoundAsync(
                    ModuleId,
                    screenId,
                    null,
                    soundFilePath,
                    context,
                    null,
                    cancellationToken).ConfigureAwait(false);

                // A null response counts as not accepted and is logged below with errorCode
                // NoErrorCode, at Warn.
                if (response != null && response.Accepted)
                {
                    // Acceptance clears the screen's ExternalSoundDisabled mark, so a later
                    // refusal of that kind warns again.
                    screensWithSoundDisabledLogged.TryRemove(screenId, out _);
                    _log.Info(
                        $"[WebKDS] Sound sent to screen '{screenId}' (handler '{handlerId}', orderId={context?.OrderId}, kitchenOrderId={context?.KitchenOrderId}), " +
                        "accepted=true; playback is not confirmed by WebKDS");
                    // WebKDS не подтверждает окончание проигрывания, поэтому экран
                    // остаётся занятым на длительность файла.
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // A blank or missing code becomes NoErrorCode, which has its own case in the
                // switch.
                var errorCode = string.IsNullOrWhiteSpace(response?.ErrorCode)
                    ? NoErrorCode
                    : response.ErrorCode;
                LogNotAccepted(errorCode, response?.ErrorMessage, screenId, route);

                // After a timeout the screen may still play the sound, so the lock is also held
                // for the file's duration before the next phrase.
                if (PlaySoundServiceBase.IsTimeout(response))
                {
                    await WaitPlaybackEndAsync(soundFilePath, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // Cancellation passes through to PlayOnScreensAsync, which logs it at Debug.
                _log.Error("[WebKDS] Unexpected error while sending the sound (" + route + "): " + ex.Message, ex);
            }
            finally
            {
                // Runs on every path after the lock was taken, including early returns and
                // cancellation inside the try.
                playbackLock.Release();
            }
        }

        /// <summary>
        /// Уровень лога зависит от причины отказа:
        /// ExternalSoundDisabled — warn один раз на экран, дальше Debug, пока экран не примет звук;
        /// отсутствующий экран, файл или неподдерживаемый формат — Warn;
        /// таймауты и сбои вызова — Debug; неизвестные коды — Error.
        /// </summary>
        private void LogNotAccepted(string errorCode, string errorMessage, string screenId, string route)
        {
            var message = "[WebKDS] Sound is not accepted (accepted=false): errorCode=" + errorCode + " (" + route + ")";
            switch (errorCode)
            {
                case "ExternalSoundDisabled":
                    // Marks are kept per screen id, ignoring case.
                    if (screensWithSoundDisabledLogged.TryAdd(screenId, 0))
                    {
                        _log.Warn(message + "; further sounds to this screen are logged at Debug until it accepts a sound");
                    }
                    else
                    {
                        _log.Debug(message);
                    }

                    break;
                case "DisplayNotFound":
                case "FileNotFound":
                case "UnsupportedFormat":
                // NoErrorCode is a case label, so a response with no code is logged at Warn like
                // the known refusals.
                case NoErrorCode:
                    _log.Warn(message);
                    break;
                case "Timeout":
                case "EmptyResponse":
                case "ParseError":
                case "CallFailed":
                case OperationNotRegisteredErrorCode:
                    _log.Debug(message);
                    break;
                default:
                    // Any code not listed above, including codes new to this switch, is logged at
                    // Error.
                    _log.Error(message);
                    break;
            }

            // The response text, if any, always goes to Debug as a separate entry, whatever level
            // the code got.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                _log.Debug($"[WebKDS] errorMessage of errorCode={errorCode}: {errorMessage}");
            }
        }
    }
}

/*
 * The constructor loads AppSettings.json, or creates it, and builds the speech, Arrivals and
 * WebKDS services. It wires SoundManager, the phrase generator and the router into six handlers
 * that share one settings instance. Front notifications are not handled on the notifying thread:
 * they are pushed into four BlockingCollections that the handlers' loops drain, and a 30-second
 * loop runs the time-based checks. One CancellationTokenSource stops every loop. Dispose cancels
 * it, stops the services and disposes owned objects in reverse order of creation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using MelraVik.Common.Converters;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using MelraVik.Play;
using MelraVik.Play.Audio.Players;
using MelraVik.Play.Clients;
using MelraVik.Play.Handlers;
using MelraVik.Play.Helpers;
using MelraVik.Play.Infrastructure;
using MelraVik.Play.Infrastructure.Logger;
using MelraVik.Play.Interfaces;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.MelraVik
{
    /// <summary>
    /// The class that the front loads: reads (or creates) AppSettings.json in the configs folder,
    /// creates the services and handlers, feeds them the front's change notifications and starts
    /// their loops. Disposing it stops all of that.
    /// </summary>
    public sealed class MelraVikPlugin : IDisposable
    {
        /// <summary>
        /// Shared by the handler loops, the periodic loop and the resource monitor; notification
        /// callbacks check it so that events arriving after Dispose are dropped.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Holds subscriptions, the settings watcher, queues and handlers; Dispose walks it from
        /// last to first.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private readonly IPluginLogger _log = new PluginLogger(LogLevel.Info);
        private readonly SpeechService _speechService;
        private readonly ArrivalsService _arrivalsService;
        private readonly WebKdsService _webKdsService;
        /// <summary>
        /// Reserve id mapped to its estimated start time; every reserve notification overwrites the
        /// entry, and the 30-second ready-to-make check reads it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> _bookings = new ConcurrentDictionary<Guid, DateTime>();

        public MelraVikPlugin()
        {
            var configsFolder = PluginContext.Integration.GetConfigsDirectoryPath();
            var provider = new AppSettingsProvider(new AppSettings(), _log);
            provider.CreateIfNotExists(configsFolder);
            // If reading fails and returns null, defaults are used in memory only.
            var settings = provider.GetAppSettings() ?? new AppSettings();
            _disposables.Add(new AppSettingsWatcher(configsFolder, AppSettingsProvider.AppSettingsFileName,
                changed =>
                {
                    // The changed values are copied into the existing settings object, so every
                    // holder of that reference sees them. Values passed as plain arguments below
                    // (device name, voice server, voice, API key, VoiceTimeout, delimiter count)
                    // keep their start-up values.
                    JsonConvert.PopulateObject(JsonConvert.SerializeObject(changed), settings);
                    _log.Info("[MelraVikPlugin] AppSettings.json reloaded");
                }, _log));
            // Must be set before the first PluginConfigManager.Current read; SoundManager reads it
            // through a delegate, so that read happens later.
            PluginConfigManager.ConfigDirectory = configsFolder;

            var notifier = new PlaybackIssueNotifier(PluginContext.CashierMessages.ShowWarning, _log);
            var soundManager = new SoundManager(new VoiceoverClient(_log), new BaseAudioPlayer(settings.DefaultDeviceFriendlyName, _log, notifier),
                () => PluginConfigManager.Current, settings.VoiceServer, settings.Voice, settings.ApiKey, log: _log);
            var cache = Own(new TtsCacheManager(Path.Combine(configsFolder, "TTS"), log: _log));
            var generator = Own(new MelraVikGeneratorService(settings, _log));
            var phraseGenerator = new PhraseGenerator(new PhraseTokenizer(_log, new TextFormatter(settings.DelimiterCount, settings.NoMergeNumberGeneration)), cache, generator, settings, _log);
            _arrivalsService = new ArrivalsService(_log, voiceTimeoutSeconds: settings.VoiceTimeout);
            _webKdsService = new WebKdsService(_log, settings.VoiceTimeout);
            var router = new TtsRoutingService(soundManager, phraseGenerator, settings, settings.TtsMode, _log, _arrivalsService);
            BaseHandler.ArrivalsService = _arrivalsService;
            _speechService = new SpeechService(_log);
            // Without LocalMode a completed task is used, so StartSoundManagerAsync does not wait
            // for any server.
            var voiceServerStarted = settings.LocalMode ? _speechService.StartServer() : Task.CompletedTask;
            soundManager.SetNoMergeMode(settings);
            // Fire-and-forget; StartSoundManagerAsync logs its own failures.
            if (settings.TtsMode == TtsMode.Legacy) _ = StartSoundManagerAsync(soundManager, voiceServerStarted);

            var orderChanges = Own(new BlockingCollection<Guid>());
            var balancerChanges = Own(new BlockingCollection<EntityAction>());
            var reserveChanges = Own(new BlockingCollection<EntityAction>());
            var deliveryChanges = Own(new BlockingCollection<EntityAction>());
            var deliverySnapshots = new ConcurrentDictionary<Guid, DeliverySnapshot>();

            // Closed order id mapped to a time; shared with OrderHandler and pruned by the
            // periodic loop.
            var closedOrders = new ConcurrentDictionary<Guid, DateTime>();
            var orderHandler = Own(new OrderHandler(orderChanges, new ConcurrentDictionary<Guid, bool>(), closedOrders,
                settings, soundManager, router, _log, notifier, _webKdsService));
            var balancerHandler = Own(new BalanserOrderHandler(balancerChanges, new Dictionary<Guid, BalanserSnapshot>(), settings, soundManager, router, _log, notifier, _webKdsService));
            var bookingHandler = Own(new BookingHandler(new Dictionary<Guid, ReserveOrderSnapshot>(), reserveChanges, settings, soundManager, router, _log, notifier));
            var deliveryHandler = Own(new DeliveryOrderHandler(deliverySnapshots, deliveryChanges, settings, soundManager, router, _log, notifier, _webKdsService));
            var readyToMakeHandler = Own(new ReadyToMakeHandler(settings, soundManager, router, _log, notifier, _webKdsService));
            var delayedHandler = Own(new DelayedOrdersHandler(settings, soundManager, router, _log, notifier));

            // Existing orders are seeded before the change loops start and before any notification
            // is subscribed.
            orderHandler.SeedExistingOrders();
            deliveryHandler.SeedExistingOrders();
            orderHandler.HandleOrderChanges(_cts);
            balancerHandler.HandleBalanserOrderChanges(_cts);
            bookingHandler.HandleReserveChanges(_cts);
            deliveryHandler.HandleDeliveryOrderChanges(_cts);

            var notifications = PluginContext.Notifications;
            Subscribe(notifications.OrderChanged, e => orderChanges.Add(e.Entity.Id));
            Subscribe(notifications.KitchenOrderChanged, e =>
            {
                // One kitchen change feeds two queues: the base order's id goes to the order
                // handler, and the kitchen order's id with its action goes to the balancer
                // handler.
                orderChanges.Add(e.Entity.BaseOrderId);
                balancerChanges.Add(new EntityAction { Id = e.Entity.Id, EventType = e.EventType.ToActionEventType() });
            });
            Subscribe(notifications.ReserveChanged, e =>
            {
                _bookings[e.Entity.Id] = e.Entity.EstimatedStartTime;
                reserveChanges.Add(new EntityAction { Id = e.Entity.Id, EventType = e.EventType.ToActionEventType() });
            });
            Subscribe(notifications.DeliveryOrderChanged, e => deliveryChanges.Add(new EntityAction { Id = e.Entity.Id, EventType = e.EventType.ToActionEventType() }));
            Subscribe(notifications.ExternalOperationChanged, e =>
            {
                _arrivalsService.OnExternalOperationChanged(e);
                _webKdsService.OnExternalOperationChanged(e);
                // Registration is recomputed from the host's current operation list, not from the
                // event's Registered flag.
                BaseHandler.ArrivalsRegistered = IsArrivalsRegistered();
            });

            BaseHandler.ArrivalsRegistered = _arrivalsService.DiscoverOnStartup();
            _webKdsService.DiscoverOnStartup();

            RunEvery(TimeSpan.FromSeconds(30), () =>
            {
                OrderHandler.RemoveExpiredClosedOrders(closedOrders, DateTime.UtcNow, OrderHandler.ClosedOrdersRetention);
                // The ready-to-make and delayed-order checks run only when the plugin config's
                // Versions is V1; closed-order pruning always runs.
                if (PluginConfigManager.Current.Versions is V1 v1)
                {
                    readyToMakeHandler.Handle(_bookings, settings.BookingNotificationTimeout, v1.ReserveOrderConfig);
                    delayedHandler.DelayedOrdersHandle(deliverySnapshots, settings.Timeout, v1.DeliveryOrderConfig);
                }
            });
            if (settings.LogPerformance)
            {
                var monitor = Own(new ResourceMonitor());
                _ = monitor.StartMonitoringAsync(_cts.Token);
            }
            _log.Info("[MelraVikPlugin] Started");
        }

        public void Dispose()
        {
            // Cancelling first ends the loops and makes late notifications be ignored before
            // anything is disposed.
            _cts.Cancel();
            _arrivalsService.Stop();
            _webKdsService.Stop();
            _speechService.StopServer();
            // Reverse order disposes subscriptions, added last, before the handlers and queues
            // they feed.
            foreach (var disposable in Enumerable.Reverse(_disposables)) disposable.Dispose();
            _cts.Dispose();
            _log.Info("[MelraVikPlugin] Stopped");
        }

        /// <summary>
        /// Legacy path: once the local voice server (if any) is up, SoundManager generates the
        /// base words of the configs' templates and the numerals, then, in no-merge mode, the
        /// numbers from the smallest active order number on.
        /// </summary>
        private async Task StartSoundManagerAsync(SoundManager soundManager, Task voiceServerStarted)
        {
            try
            {
                await voiceServerStarted.ConfigureAwait(false);
                await soundManager.CreateAsync().ConfigureAwait(false);
                var activeNumbers = PluginContext.Operations.GetOrders(false, false)
                    .Where(o => o.Status != OrderStatus.Closed).Select(o => o.Number);
                // With no open orders DefaultIfEmpty gives 0. For open numbers 15, 12 and 40,
                // pre-generation starts at 12.
                await soundManager.InitNumberPreGeneratorAsync(activeNumbers.DefaultIfEmpty(0).Min(), text => soundManager.CreateSound(text)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Error($"[MelraVikPlugin] SoundManager start failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// True when any registered external operation is the Arrivals service's PlaySound.
        /// </summary>
        private static bool IsArrivalsRegistered()
        {
            return PluginContext.Operations.GetExternalOperations()
                .Any(o => o.ServiceName == ArrivalsService.ServiceName && o.OperationName == "PlaySound");
        }

        /// <summary>
        /// Registers the object for disposal and returns it, so it can wrap a construction inline.
        /// </summary>
        private T Own<T>(T disposable) where T : IDisposable
        {
            _disposables.Add(disposable);
            return disposable;
        }

        private void Subscribe<T>(IObservable<T> source, Action<T> onNext)
        {
            // Each callback is wrapped so that an exception is logged and does not propagate back
            // to the notifying source.
            _disposables.Add(source.Subscribe(new DelegateObserver<T>(value =>
            {
                try
                {
                    if (!_cts.IsCancellationRequested) onNext(value);
                }
                catch (Exception ex)
                {
                    _log.Error($"[MelraVikPlugin] Change notification failed: {ex.Message}", ex);
                }
            })));
        }

        private void RunEvery(TimeSpan period, Action action)
        {
            // The action runs once at start and then after each period, until cancellation.
            Task.Run(async () =>
            {
                while (!_cts.IsCancellationRequested)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"[MelraVikPlugin] Periodic check failed: {ex.Message}", ex);
                    }
                    // Cancelling the delay would fault its task; ContinueWith swallows that, so
                    // the loop ends through its own condition.
                    await Task.Delay(period, _cts.Token).ContinueWith(_ => { }).ConfigureAwait(false);
                }
            });
        }
    }
}

/*
 * Holds the playback logic shared by the notification handlers: the speech-service and device
 * settings, one audio player and the lists of ids whose sounds are already being generated.
 * PrepareOrderSounds looks up an order, kitchen order, delivery or reserve by id and starts sound
 * generation for it in the SoundManager on a background task. ProcessNotificationSound later plays
 * a configured notification on its own task. That notification is either speech, taken as
 * pre-generated bytes from the SoundManager cache or synthesized live through VoiceoverClient, or
 * the first enabled sound file. Every playback path ends in an Enqueue on the same player.
 */
using MelraVik.Common.Models.Configs;
using MelraVik.Play.Clients;
using MelraVik.Play.Helpers;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace MelraVik.Play.Handlers
{
    public class BaseHandler
    {
        /// <summary>
        /// One player per handler, created with the configured default device name; all of this
        /// handler's sounds are queued on it.
        /// </summary>
        protected readonly BaseAudioPlayer _player;
        protected SoundManager _soundManager;
        protected VariablesHelper _variableHelper;

        /// <summary>
        /// Speech-service address, voice and key, passed to VoiceoverClient.GetSpeak whenever
        /// speech is synthesized live.
        /// </summary>
        protected readonly string _voice_server;
        protected readonly string _voice;
        protected readonly string _apiKey;
        protected readonly int _timeout;

        /// <summary>
        /// When false, a notification with no device name configured is skipped rather than sent to
        /// the default device.
        /// </summary>
        protected readonly bool _useDefaultDevice;
        /// <summary>
        /// DelimiterCount from settings, passed as the first argument to
        /// SoundManager.GenerateSounds.
        /// </summary>
        protected readonly int co;




        /// <summary>
        /// Ids of orders for which generation has started; BalanserOrderHandler checks it to avoid
        /// starting again. An id is added on every call, so a caller that skips the Contains check
        /// can add duplicates.
        /// </summary>
        public List<Guid> _orderIds = new List<Guid>();   
        public List<Guid> _reservesIds = new List<Guid>();

        protected BaseHandler(AppSettings settings, SoundManager soundManager)
        {
            _player = new BaseAudioPlayer(settings.DefaultDeviceFriendlyName);
            _voice_server = settings.VoiceServer;
            _voice = settings.Voice;
            _apiKey = settings.ApiKey;
            _timeout = settings.VoiceTimeout;
            _useDefaultDevice = settings.UseDefaultDevice;
            co = settings.DelimiterCount;
            _soundManager = soundManager;
            _variableHelper = new VariablesHelper();
        }

      

        /// <summary>
        /// Selects the lookup by type: Order and Balanser read an order, Kitchen a kitchen order,
        /// Delivery a delivery and Reserve a reserve. When the entity is found, it goes to
        /// GenerateSounds together with its number and id; reserves have no number and pass null.
        /// </summary>
        public void PrepareOrderSounds(Guid orderId, string type)
        {
            PluginContext.Log.Info($"Пришел новый заказ {orderId} ");

            // The id is recorded before the lookup; a failed lookup below removes it again so it
            // can be retried.
            if (type == "Reserve")
            {
                _reservesIds.Add(orderId);
            }
            else
            {
                _orderIds.Add(orderId);
            }

            object entity = null;
            Guid entityId = default;
            int? number = default;

            PluginContext.Log.Info($"Обработка заказа {orderId} типа '{type}'");

            switch (type)
            {
                case "Order":
                case "Balanser":
                    PluginContext.Log.Info($"Получение заказа (Order/Balanser) с ID {orderId}");
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    // A missing entity removes the id just added, so a later event for the same id
                    // tries again; nothing is generated.
                    if (order == null) { _orderIds.Remove(orderId); PluginContext.Log.Warn($"Заказ {orderId} не найден"); return; }
                    entity = order;
                    number = order.Number;
                    entityId = order.Id;
                    PluginContext.Log.Info($"Заказ получен: номер {number}, ID {entityId}");
                    break;

                case "Kitchen":
                    PluginContext.Log.Info($"Получение кухонного заказа с ID {orderId}");
                    var kitchenOrder = PluginContext.Operations.TryGetKitchenOrderById(orderId);
                    if (kitchenOrder == null) { _orderIds.Remove(orderId); PluginContext.Log.Warn($"Кухонный заказ {orderId} не найден"); return; }
                    entity = kitchenOrder;
                    number = kitchenOrder.Number;
                    entityId = kitchenOrder.Id;
                    PluginContext.Log.Info($"Кухонный заказ получен: ID {entityId}");
                    break;

                case "Delivery":
                    PluginContext.Log.Info($"Получение доставки с ID {orderId}");
                    var delivery = PluginContext.Operations.TryGetDeliveryOrderById(orderId);
                    if (delivery == null) { _orderIds.Remove(orderId); PluginContext.Log.Warn($"Доставка {orderId} не найдена"); return; }
                    entity = delivery;
                    number = delivery.Number;
                    entityId = delivery.Id;
                    PluginContext.Log.Info($"Доставка получена: номер {number}, ID {entityId}");
                    break;

                case "Reserve":
                    PluginContext.Log.Info($"Получение резерва с ID {orderId}");
                    var reserve = PluginContext.Operations.TryGetReserveById(orderId);
                    if (reserve == null) { _reservesIds.Remove(orderId); PluginContext.Log.Warn($"Резерв {orderId} не найден"); return; }
                    entity = reserve;
                    number = null;
                    entityId = reserve.Id;
                    PluginContext.Log.Info($"Резерв получен: ID {entityId}");
                    break;

                // An unknown type only logs a warning: the id stays in _orderIds, and generation
                // still runs with Guid.Empty, a null number and a null entity.
                default:
                    PluginContext.Log.Warn($"Неизвестный тип заказа: '{type}' для ID {orderId}");
                    break;
            }

            // Generation starts without being awaited, so this method returns before any sound is
            // ready.
            Task.Run(() => _soundManager.GenerateSounds(co, entityId, number, entity));
        }
        /// <summary>
        /// Returns at once and does its work on a thread-pool task. A disabled config plays
        /// nothing; otherwise speak mode fills the speech text and plays it, and any other mode
        /// plays a sound file.
        /// </summary>
        public void ProcessNotificationSound(SoundConfig notificationConfig, int orderNumber, Guid entityId, object entity)
        {
            Task.Run(async () =>
            {
                PluginContext.Log.Info(JsonConvert.SerializeObject(notificationConfig));
                if (!notificationConfig.IsEnable)
                    return;

                PluginContext.Log.Info("ProcessNotificationSound");

                if (notificationConfig.EnableSpeakMode)
                {
                    // With no device name and default-device playback off, there is nowhere to
                    // play, so no speech is looked up or synthesized.
                    if (string.IsNullOrWhiteSpace(notificationConfig.DeviceName) && _useDefaultDevice == false)
                    {
                        PluginContext.Log.Warn("Выключено воспроизведение звука на устройство по умолчанию, в настройке устройство не указано");
                        return;
                    }

                    string text = string.Empty;
                    // Chooses the variable set by the entity's runtime type name. A null entity
                    // takes the Delivery branch, and any name other than Reserve or Delivery uses
                    // order variables.
                    switch (entity?.GetType()?.Name ?? "Delivery")
                    {
                        case "Reserve":
                            text = _variableHelper.ReplaceReserveVariables(notificationConfig.SpeechText, entity);
                            break;
                        case "Delivery":
                            text = _variableHelper.ReplaceDeliveryVariables(notificationConfig.SpeechText, entity);
                            break;
                        default:
                            text = _variableHelper.ReplaceOrderVariables(notificationConfig.SpeechText, entity);
                            break;
                    }
                    


                    bool succsess = false;

                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // Every branch, both catch handlers included, sets succsess, so the body runs
                    // once: it either plays cached bytes or falls back to live synthesis.
                    do
                    {
                        try
                        {
                            // Waits one second before the lookup, giving the generation started by
                            // PrepareOrderSounds that long to store the audio.
                            System.Threading.Thread.Sleep(1000);
                            // The cache is indexed by entity id and then by the exact filled-in
                            // text, so the text must match what generation stored; a missing id or
                            // text ends in the KeyNotFoundException handler.
                            byte[] speak = _soundManager._ordersSounds[entityId][text];

                            if (speak != null)
                            {
                                Speak(orderNumber, speak, notificationConfig.DeviceName);
                            }
                            else
                            {
                                // A stored null entry is treated as not generated, so the text is
                                // synthesized live.
                                await Speak(orderNumber, text, notificationConfig.DeviceName, deleteAfterPlay: true);
                            }

                            succsess = true;
                            stopwatch.Stop();
                            PluginContext.Log.Info($"Нашли нужный звук {stopwatch.Elapsed.TotalSeconds:F2} сек.");
                        }
                        catch (KeyNotFoundException e)
                        {
                            PluginContext.Log.Error($"Не удалось получить ранее сгенерированную речь");
                            // Live synthesis runs inside the handler; Speak logs its own failures
                            // and does not throw, so no retry follows.
                            await Speak(orderNumber, text, notificationConfig.DeviceName, deleteAfterPlay: true);
                            succsess = true;
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Error($"Не удалось воспроизвести сгенерированную речь, ошибка {e}");
                            await Speak(orderNumber, text, notificationConfig.DeviceName, deleteAfterPlay: true);
                            succsess = true;
                        }
                    }
                    while (!succsess);
                }
                else
                {
                    // Only the first enabled sound is played; if none is enabled or its path is
                    // empty, nothing happens.
                    var path = notificationConfig.Sounds.FirstOrDefault(s => s.IsEnable)?.Path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        PluginContext.Log.Info("Для " + notificationConfig.Name + " Оповещение звуком " + path);
                        Notify(orderNumber, path, notificationConfig.DeviceName);
                    }
                }
            });
        }

        /// <summary>
        /// Repeats the device check from the speech branch, which this sound-file branch does not
        /// pass through, then queues the file by path.
        /// </summary>
        private void Notify(int orderNumber, string path, string deviceName = null)
        {
            PluginContext.Log.Info("Пытаемся воспроизвести звук " + path + " Устройство " + deviceName);

            if (string.IsNullOrWhiteSpace(deviceName) && _useDefaultDevice == false)
            {
                PluginContext.Log.Error("Выключено воспроизведение звука на устройство по умолчанию UseDefaultDevice, в настройке устройство не указано");
                return;
            }

            _player.Enqueue(orderNumber, path, null, deviceName, _timeout, _useDefaultDevice);
        }

        /// <summary>
        /// Synthesizes the text through VoiceoverClient with the configured server, voice and key,
        /// and queues the returned audio. Any error, a failed request included, is logged and
        /// swallowed, so an awaiting caller never sees it.
        /// </summary>
        private async Task Speak(int orderNumber, string text, string deviceName = null, bool deleteAfterPlay = false)
        {
            try
            {
                PluginContext.Log.Info("Speak " + text);
                VoiceoverClient client = new VoiceoverClient();
                var speak = await client.GetSpeak(_voice_server, _voice, _apiKey, text);

                _player.Enqueue(orderNumber, null, speak, deviceName, _timeout, _useDefaultDevice);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Возникла ошибка при попытке вопроизвести оповещение для {text} на устройстве{deviceName} {ex}");

            }
        }

        /// <summary>
        /// Queues already generated audio; null or empty bytes are logged and skipped, and Enqueue
        /// errors are logged, not rethrown.
        /// </summary>
        private void Speak(int orderNumber, byte[] speak, string deviceName = null)
        {
            if (speak == null || speak.Length == 0)
            {
                PluginContext.Log.Warn($"Пустой аудиофайл для заказа {orderNumber} на устройстве {deviceName}");
                return;
            }

            try
            {
                _player.Enqueue(orderNumber, null, speak, deviceName, _timeout, _useDefaultDevice);
                PluginContext.Log.Info($"Аудио для заказа {orderNumber} успешно поставлено в очередь на устройство {deviceName}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка при воспроизведении аудио для заказа {orderNumber} на устройстве {deviceName}: {ex}");
            }
        }
    }
   
}

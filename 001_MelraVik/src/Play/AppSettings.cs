using System;
using Newtonsoft.Json;

namespace MelraVik.Play
{
    public class AppSettings
    {
        /// <summary>
        /// Defaults used when a settings file omits a value. ServiceAddress, Delay and
        /// DefaultRetryCount are not set here, so they start as null or 0.
        /// </summary>
        public AppSettings()
        {
            // With Newtonsoft.Json these TimeSpan values are written as "00:00:30" and "00:10:00".
            DefaultCallTimeout = TimeSpan.FromSeconds(30);
            // Despite the InSeconds suffix, this holds a TimeSpan, so the default is 10 minutes
            // (600 seconds).
            UpdateFrequencyInSeconds = TimeSpan.FromMinutes(10);
            UseDefaultDevice = true;
            LogPerformance = false;
            DelimiterCount = 2;
            Voice = "baya";
            Language = "ru";
            VoiceTimeout = 3;
            DefaultDeviceFriendlyName = string.Empty;
            Timeout = 15;
            BookingNotificationTimeout = 30;
            ApiKey = "YOUR_API_KEY";
            LocalMode = false;
            VoiceServer = "http://tts.voicehost.example:5005";
        }

        //NOTE не менять порядок следования полей, так как это повлечет побитнтое несоотвествие полей записанных в app.ini  а это плохо
        
        public string VoiceServer { get; set; } //Основной адрес серверов синтеза речи
        public int Delay { get; set; } //не используется
        public string DefaultDeviceFriendlyName { get; set; } // не используется
        public int Timeout { get; set; } //Задержка между заказами
        public int BookingNotificationTimeout { get; set; } //Задержка между воизовскими оповещениями бронирования
        public string Voice { get; set; } //не используется
        public string ApiKey { get; set; } //Ключ для интеграции Олбанских голосов Яндекса
        public int VoiceTimeout { get; set; } //не используется
        public int DelimiterCount { get; set; } //не используется 
       
        public string ServiceAddress { get; set; } //адрес Front сервера для опроса
        public TimeSpan DefaultCallTimeout { get; set; } //Таймаут одного запроса к Front 
        public TimeSpan UpdateFrequencyInSeconds { get; set; } //Как часто интеграция запрашивает состояние заказов у Front API
        public bool LogPerformance { get; set; } //включить замер производительности
        public bool LocalMode { get; set; }
        /// <summary>
        /// Newtonsoft.Json neither writes nor reads this property, so after loading it stays at 0
        /// until code assigns it.
        /// </summary>
        [JsonIgnore]
        public int DefaultRetryCount { get; set; }

        [JsonIgnore] public string TransportServerUri { get; set; } //Адрес сервера транспорта IIS менять пока так не стоит
        [JsonIgnore] public Guid? TerminalId { get; set; } //GUID ID терминала который не используется. 
        [JsonIgnore] public string TerminalName { get; set; } //Имя терминала - также не используется
        [JsonIgnore] public string ServerFingerPrints { get; set; } //Отпечатки ключей сервера транспорта

        public bool UseDefaultDevice { get; set; } //Не используется
        public string Language { get; set; } //ru or en
        public int PhrasesGenerationTimeoutSec { get; set; } //Таймаут генерации фраз, 0 - 30 секунд
        public string PluginSigningKey { get; set; } //Ключ подписи запросов к генератору фраз
        public bool NoMergeNumberGeneration { get; set; } //Номер заказа генерируется отдельно от фразы
        public MelraVik.Common.Enums.TtsMode TtsMode { get; set; } //Legacy - speak, Generator - генератор фраз

        [JsonIgnore] public string EffectiveVoiceServer => VoiceServer?.Trim();
        [JsonIgnore] public string EffectivePluginSigningKey => PluginSigningKey?.Trim();
    }

    /// <summary>
    /// Matches a JSON document whose top-level key is "AppSettings"; if that key is missing,
    /// AppSettings stays null.
    /// </summary>
    public class AppSettingsRoot
    {
        public AppSettings AppSettings { get; set; }
    }
}

/*
 * Per-event sound settings for reservations and banquets, with one SoundConfig per event. Every
 * entry starts as a new non-null SoundConfig, so the null check in PluginConfig's stamping never
 * skips one. If that reflection walk reaches an instance, PropertyName becomes the entry's Name
 * and PropertySpeech its SpeechText, with {0} rewritten to {order_number}. PropertyTypeKey
 * attaches a separate key string that the walk does not read. Keys use a reserve_ or banquet_
 * prefix and are spelled differently from BookingOrderEventType's wire values, e.g. reserve_New
 * against reserveCreated.
 */
using MelraVik.Common.Attributes;

namespace MelraVik.Common.Models.Configs
{
    public class ReserveOrderConfig
    {
        /// <summary>
        /// Starts false, so this section is off until the settings turn it on; it is separate from
        /// PluginConfig.IsEnabled.
        /// </summary>
        public bool IsEnable { get; set; } = false;

        /// <summary>
        /// Every entry follows this pattern. Once stamped, Name here is "Создан резерв (бронь)" and
        /// SpeechText is "Резерв № {order_number} создан".
        /// </summary>
        [PropertyName("Создан резерв (бронь)")]
        [PropertySpeech("Резерв № {0} создан")]
        [PropertyTypeKey("reserve_New")]
        public SoundConfig ReserveCreated { get; set; } = new SoundConfig();

        /// <summary>
        /// Banquet entries take the banquet_ key prefix; here the key is banquet_New, not a name
        /// built from the property.
        /// </summary>
        [PropertyName("Создан банкет")]
        [PropertySpeech("Банкет № {0} создан")]
        [PropertyTypeKey("banquet_New")]
        public SoundConfig BanquetCreated { get; set; } = new SoundConfig();

        /// <summary>
        /// The key drops the property's Reserve prefix into reserve_, giving reserve_TimeChanged;
        /// most later reservation keys are built the same way.
        /// </summary>
        [PropertyName("Перенос времени начала")]
        [PropertySpeech("Время резерва № {0} изменено")]
        [PropertyTypeKey("reserve_TimeChanged")]
        public SoundConfig ReserveTimeChanged { get; set; } = new SoundConfig();

        [PropertyName("Изменена длительность")]
        [PropertySpeech("Длительность резерва № {0} изменена")]
        [PropertyTypeKey("reserve_DurationChanged")]
        public SoundConfig ReserveDurationChanged { get; set; } = new SoundConfig();

        [PropertyName("Перенос на другой стол")]
        [PropertySpeech("Резерв № {0} перенесён на другой стол")]
        [PropertyTypeKey("reserve_TableChanged")]
        public SoundConfig ReserveTableChanged { get; set; } = new SoundConfig();

        [PropertyName("Изменено число гостей")]
        [PropertySpeech("Изменено число гостей в резерве № {0}")]
        [PropertyTypeKey("reserve_GuestsChanged")]
        public SoundConfig ReserveGuestsChanged { get; set; } = new SoundConfig();

        [PropertyName("Изменён клиент")]
        [PropertySpeech("Изменён клиент в резерве № {0}")]
        [PropertyTypeKey("reserve_ClientChanged")]
        public SoundConfig ReserveClientChanged { get; set; } = new SoundConfig();

        [PropertyName("Изменён комментарий")]
        [PropertySpeech("Изменён комментарий к резерву № {0}")]
        [PropertyTypeKey("reserve_CommentChanged")]
        public SoundConfig ReserveCommentChanged { get; set; } = new SoundConfig();

        /// <summary>
        /// Key reserve_PrepReminder. The speech names the reservation by number like the others, so
        /// it also needs the {0} slot.
        /// </summary>
        [PropertyName("Напоминание о подготовке стола")]
        [PropertySpeech("Напоминание о подготовке стола для резерва № {0}")]
        [PropertyTypeKey("reserve_PrepReminder")]
        public SoundConfig ReservePrepReminder { get; set; } = new SoundConfig();

        [PropertyName("Наступило время начала")]
        [PropertySpeech("Наступило время начала резерва № {0}")]
        [PropertyTypeKey("reserve_StartTimeReached")]
        public SoundConfig ReserveStartTimeReached { get; set; } = new SoundConfig();

        /// <summary>
        /// The key says Activated while the label describes guests arriving; both refer to this
        /// single entry.
        /// </summary>
        [PropertyName("Гости пришли (резерв активирован)")]
        [PropertySpeech("Гости пришли по резерву № {0}")]
        [PropertyTypeKey("reserve_Activated")]
        public SoundConfig ReserveActivated { get; set; } = new SoundConfig();

        [PropertyName("Банкет начат")]
        [PropertySpeech("Банкет № {0} начат")]
        [PropertyTypeKey("banquet_Started")]
        public SoundConfig BanquetStarted { get; set; } = new SoundConfig();

        [PropertyName("Банкет завершён")]
        [PropertySpeech("Банкет № {0} завершён")]
        [PropertyTypeKey("banquet_Closed")]
        public SoundConfig BanquetClosed { get; set; } = new SoundConfig();

        /// <summary>
        /// This key is reserve_Cancelled. The three entries after it share a reserve_Closed prefix
        /// instead, and so does ReserveClosed.
        /// </summary>
        [PropertyName("Резерв отменён")]
        [PropertySpeech("Резерв № {0} отменён")]
        [PropertyTypeKey("reserve_Cancelled")]
        public SoundConfig ReserveCancelled { get; set; } = new SoundConfig();

        /// <summary>
        /// The key does not echo the property name: reserve_ClosedClientNotAppeared belongs to the
        /// reserve_Closed family together with ClientRefused and Other.
        /// </summary>
        [PropertyName("Резерв: гость не пришёл")]
        [PropertySpeech("Гость не пришёл по резерву № {0}")]
        [PropertyTypeKey("reserve_ClosedClientNotAppeared")]
        public SoundConfig ReserveNoShow { get; set; } = new SoundConfig();

        [PropertyName("Резерв: клиент отказался")]
        [PropertySpeech("Клиент отказался от резерва № {0}")]
        [PropertyTypeKey("reserve_ClosedClientRefused")]
        public SoundConfig ReserveClientRefused { get; set; } = new SoundConfig();

        /// <summary>
        /// Together with ReserveClosed below, this is one of two entries with no same-named member
        /// in BookingOrderEventType.
        /// </summary>
        [PropertyName("Резерв: отменен, другая причина")]
        [PropertySpeech("Резерв № {0} отменен по другой причине")]
        [PropertyTypeKey("reserve_ClosedOther")]
        public SoundConfig ReserveClosedOther { get; set; } = new SoundConfig();

        /// <summary>
        /// This template has no {0}, so the rewrite leaves it unchanged: the stamped SpeechText
        /// equals the label, and no order number is spoken.
        /// </summary>
        [PropertyName("Бронь: гость пришёл (резерв закрыт)")]
        [PropertySpeech("Бронь: гость пришёл (резерв закрыт)")]
        [PropertyTypeKey("reserve_Closed")]
        public SoundConfig ReserveClosed { get; set; } = new SoundConfig();

        [PropertyName("Восстановлен резерв")]
        [PropertySpeech("Резерв № {0} восстановлен")]
        [PropertyTypeKey("reserve_Restored")]
        public SoundConfig ReserveRestored { get; set; } = new SoundConfig();

        /// <summary>
        /// Key reserve_BoundToOrder. The next entry, reserve_OrderDetached, covers the opposite
        /// step.
        /// </summary>
        [PropertyName("Связали бронь с заказом")]
        [PropertySpeech("Резерв № {0} связан с заказом")]
        [PropertyTypeKey("reserve_BoundToOrder")]
        public SoundConfig ReserveBoundToOrder { get; set; } = new SoundConfig();

        [PropertyName("Развязали (исправление, восстановление)")]
        [PropertySpeech("Резерв № {0} отвязан от заказа")]
        [PropertyTypeKey("reserve_OrderDetached")]
        public SoundConfig ReserveOrderDetached { get; set; } = new SoundConfig();

        [PropertyName("Изменён стол банкета")]
        [PropertySpeech("Изменён стол банкета № {0}")]
        [PropertyTypeKey("banquet_TableChanged")]
        public SoundConfig BanquetTableChanged { get; set; } = new SoundConfig();

        [PropertyName("Предоплата по банкету добавлена")]
        [PropertySpeech("Предоплата по банкету № {0} добавлена")]
        [PropertyTypeKey("banquet_PrepaymentAdded")]
        public SoundConfig BanquetPrepaymentAdded { get; set; } = new SoundConfig();

        /// <summary>
        /// One key, banquet_PrepaymentAdjusted, serves both a change and a refund, as the slash in
        /// the label and the speech shows.
        /// </summary>
        [PropertyName("Предоплата изменена/возврат")]
        [PropertySpeech("Предоплата по банкету № {0} изменена/возвращена")]
        [PropertyTypeKey("banquet_PrepaymentAdjusted")]
        public SoundConfig BanquetPrepaymentAdjusted { get; set; } = new SoundConfig();

        [PropertyName("Изменено меню банкета (предзаказ)")]
        [PropertySpeech("Меню банкета № {0} изменено")]
        [PropertyTypeKey("banquet_OrderUpdated")]
        public SoundConfig BanquetOrderUpdated { get; set; } = new SoundConfig();

        /// <summary>
        /// Both strings quote 'Резерв' in single quotes; only {0} is rewritten, so the quotes stay
        /// in the spoken text.
        /// </summary>
        [PropertyName("Напечатана табличка 'Резерв'")]
        [PropertySpeech("Табличка 'Резерв' для резерва № {0} напечатана")]
        [PropertyTypeKey("reserve_CardPrinted")]
        public SoundConfig ReserveCardPrinted { get; set; } = new SoundConfig();
    }
}

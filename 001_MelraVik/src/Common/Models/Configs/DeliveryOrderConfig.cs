/*
 * Holds the delivery-order sound settings: a master IsEnable flag and fourteen SoundConfig
 * entries. Each entry is created on construction and carries a display name, a speech template and
 * a type key that no other entry in the class uses. The keys cover both delivery statuses and
 * order events. Templates with a {0} slot have a place for the order number, and the rest are
 * fixed phrases.
 */
using MelraVik.Common.Attributes;

namespace MelraVik.Common.Models.Configs
{
    public class DeliveryOrderConfig
    {
        public bool IsEnable { get; set; }

        /// <summary>
        /// This key is camel-case, while every other key in this class is Pascal-case.
        /// </summary>
        [PropertyName("Напечатан сервисный чек")]
        [PropertySpeech("Напечатан сервисный чек для заказа № {0}")]
        [PropertyTypeKey("orderServiceChequePrinted")]
        public SoundConfig OrderServiceChequePrinted { get; set; } = new();

        [PropertyName("Заказ создан, но ещё не подтверждён")]
        [PropertySpeech("Заказ № {0} создан, но ещё не подтверждён")]
        [PropertyTypeKey("Unconfirmed")]
        public SoundConfig DeliveryStatusUnconfirmed { get; set; } = new();

        /// <summary>
        /// This template and the four after it, through CourierAssigned, have no {0} slot, so these
        /// phrases carry no order number.
        /// </summary>
        [PropertyName("Приняли доставку")]
        [PropertySpeech("Приняли доставку")]
        [PropertyTypeKey("New")]
        public SoundConfig NewDeliverOrder { get; set; } = new();

        [PropertyName("Ожидание приготовления/курьера")]
        [PropertySpeech("Ожидание приготовления/курьера")]
        [PropertyTypeKey("Waiting")]
        public SoundConfig DeliveryStatusWaiting { get; set; } = new();

        [PropertyName("Курьер в пути")]
        [PropertySpeech("Курьер в пути")]
        [PropertyTypeKey("OnWay")]
        public SoundConfig DeliveryStatusOnWay { get; set; } = new();

        [PropertyName("Отмена доставки")]
        [PropertySpeech("Отмена доставки")]
        [PropertyTypeKey("Cancelled")]
        public SoundConfig DeliveryStatusCancelled { get; set; } = new();

        [PropertyName("Доставка: назначен курьер")]
        [PropertySpeech("Доставка: назначен курьер")]
        [PropertyTypeKey("CourierAssigned")]
        public SoundConfig DeliveryCourierAssigned { get; set; } = new();

        /// <summary>
        /// From here to the end every template again has a {0} slot.
        /// </summary>
        [PropertyName("Заказ подтверждён для дальнейшей обработки")]
        [PropertySpeech("Заказ № {0} подтверждён для дальнейшей обработки")]
        [PropertyTypeKey("Confirmed")]
        public SoundConfig ConfirmedStateOrder { get; set; } = new();

        [PropertyName("Заказ находится в процессе подготовки к доставке")]
        [PropertySpeech("Заказ № {0} находится в процессе подготовки к доставке")]
        [PropertyTypeKey("Cooking")]
        public SoundConfig CookingStateOrder { get; set; } = new();

        [PropertyName("Заказ подготовлен для отправки")]
        [PropertySpeech("Заказ № {0} подготовлен для отправки")]
        [PropertyTypeKey("Prepared")]
        public SoundConfig PreparedStateOrder { get; set; } = new();

        [PropertyName("Заказ собран и готов к отправке")]
        [PropertySpeech("Заказ № {0} собран и готов к отправке")]
        [PropertyTypeKey("Packed")]
        public SoundConfig PackedStateOrder { get; set; } = new();

        [PropertyName("Заказ доставлен клиенту")]
        [PropertySpeech("Заказ № {0} доставлен клиенту")]
        [PropertyTypeKey("Delivered")]
        public SoundConfig DeliveryStatusDelivered { get; set; } = new();

        [PropertyName("Заказ завершён")]
        [PropertySpeech("Заказ № {0} завершён")]
        [PropertyTypeKey("Closed")]
        public SoundConfig DeliveryStatusClosed { get; set; } = new();

        /// <summary>
        /// TimeOut has the same template text as the balancer's entry keyed New.
        /// </summary>
        [PropertyName("Истекшее время ожидания")]
        [PropertySpeech("Заказ № {0} истекшее время ожидания")]
        [PropertyTypeKey("TimeOut")]
        public SoundConfig TimeOutStateOrder { get; set; } = new();
    }
}

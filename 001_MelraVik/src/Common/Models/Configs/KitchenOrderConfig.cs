/*
 * Holds the kitchen-order sound settings: a master IsEnable flag and twenty-seven SoundConfig
 * entries. Each entry is created on construction and carries a display name, a speech template and
 * a type key that no other entry in the class uses. Dish, order and cashier events use camel-case
 * keys. New, Deleted, Removed and the order states, such as Idle, Processing1 to Processing4,
 * Processed and Served, use Pascal-case keys. Only New, Removed, Idle, the four processing stages
 * and Processed have templates with a {0} slot for the order number.
 */
using MelraVik.Common.Attributes;

namespace MelraVik.Common.Models.Configs
{
    public class KitchenOrderConfig
    {
        public bool IsEnable { get; set; }

        [PropertyName("Новый заказ")]
        [PropertySpeech("Новый заказ № {0}")]
        [PropertyTypeKey("New")]
        public SoundConfig NewKitchenOrder { get; set; } = new();

        /// <summary>
        /// The five entries from here through dishServed are keyed by dish events, and their
        /// templates are fixed phrases with no {0} slot.
        /// </summary>
        [PropertyName("Блюдо: отправлено на кухню")]
        [PropertySpeech("Блюдо: отправлено на кухню")]
        [PropertyTypeKey("dishPrintedToKitchen")]
        public SoundConfig DishPrintedToKitchen { get; set; } = new();

        [PropertyName("Блюдо: начало готовки")]
        [PropertySpeech("Блюдо: начало готовки")]
        [PropertyTypeKey("dishCookingStarted")]
        public SoundConfig DishCookingStarted { get; set; } = new();

        [PropertyName("Блюдо: прогресс готовки")]
        [PropertySpeech("Блюдо: прогресс готовки")]
        [PropertyTypeKey("dishCookingProgress")]
        public SoundConfig DishCookingProgress { get; set; } = new();

        [PropertyName("Блюдо: готово")]
        [PropertySpeech("Блюдо: готово")]
        [PropertyTypeKey("dishReady")]
        public SoundConfig DishReady { get; set; } = new();

        [PropertyName("Блюдо: выдано/подано")]
        [PropertySpeech("Блюдо: выдано/подано")]
        [PropertyTypeKey("dishServed")]
        public SoundConfig DishServed { get; set; } = new();

        /// <summary>
        /// From here the keys name order-level events. orderAllDishesReady is a separate entry from
        /// the Processed state further down, which has its own key and template.
        /// </summary>
        [PropertyName("Заказ: все блюда готовы")]
        [PropertySpeech("Заказ: все блюда готовы")]
        [PropertyTypeKey("orderAllDishesReady")]
        public SoundConfig OrderAllDishesReady { get; set; } = new();

        [PropertyName("Заказ: напечатан пречек (счёт)")]
        [PropertySpeech("Заказ: напечатан пречек (счёт)")]
        [PropertyTypeKey("orderBillPrinted")]
        public SoundConfig OrderBillPrinted { get; set; } = new();

        [PropertyName("Заказ: пречек отменён")]
        [PropertySpeech("Заказ: пречек отменён")]
        [PropertyTypeKey("orderBillCancelled")]
        public SoundConfig OrderBillCancelled { get; set; } = new();

        [PropertyName("Добавили оплату или предоплату")]
        [PropertySpeech("Добавили оплату или предоплату")]
        [PropertyTypeKey("orderPaymentAdded")]
        public SoundConfig OrderPaymentAdded { get; set; } = new();

        [PropertyName("Заказ: оплачен / закрыт")]
        [PropertySpeech("Заказ: оплачен / закрыт")]
        [PropertyTypeKey("orderClosed")]
        public SoundConfig OrderClosed { get; set; } = new();

        /// <summary>
        /// Deleted and Removed are separate keys with separate entries, and only the Removed
        /// template has a {0} slot.
        /// </summary>
        [PropertyName("Заказ: удалён / сторно")]
        [PropertySpeech("Заказ: удалён / сторно")]
        [PropertyTypeKey("Deleted")]
        public SoundConfig OrderStorned { get; set; } = new();

        [PropertyName("Заказ отменён или удалён из обработки")]
        [PropertySpeech("Заказ № {0} отменён или удалён из обработки")]
        [PropertyTypeKey("Removed")]
        public SoundConfig RemovedKitchenOrder { get; set; } = new();

        /// <summary>
        /// The six entries from here through paymentScreenOpened are camel-case order or cashier
        /// events, each with a fixed phrase.
        /// </summary>
        [PropertyName("Тип обслуживания изменён")]
        [PropertySpeech("Тип обслуживания изменён")]
        [PropertyTypeKey("orderServiceTypeChanged")]
        public SoundConfig OrderServiceTypeChanged { get; set; } = new();

        [PropertyName("Заказ: разделён по кассам")]
        [PropertySpeech("Заказ: разделён по кассам")]
        [PropertyTypeKey("orderSplittedByCashRegisters")]
        public SoundConfig OrderSplittedByCashRegisters { get; set; } = new();

        [PropertyName("Сумма к оплате изменилась")]
        [PropertySpeech("Сумма к оплате изменилась")]
        [PropertyTypeKey("orderSumChanged")]
        public SoundConfig OrderSumChanged { get; set; } = new();

        [PropertyName("Клиент заказа изменён")]
        [PropertySpeech("Клиент заказа изменён")]
        [PropertyTypeKey("orderClientChanged")]
        public SoundConfig OrderClientChanged { get; set; } = new();

        [PropertyName("Создан дочерний заказ (по гостям)")]
        [PropertySpeech("Создан дочерний заказ (по гостям)")]
        [PropertyTypeKey("childOrderCreated")]
        public SoundConfig ChildOrderCreated { get; set; } = new();

        [PropertyName("Кассир перешёл к оплате")]
        [PropertySpeech("Кассир перешёл к оплате")]
        [PropertyTypeKey("paymentScreenOpened")]
        public SoundConfig PaymentScreenOpened { get; set; } = new();

        /// <summary>
        /// The state entries start here. Idle is also the key of the balancer's TimeToCook entry,
        /// so the same key appears in more than one config class.
        /// </summary>
        [PropertyName("Заказ поступил, ожидается начало его приготовления")]
        [PropertySpeech("Заказ № {0} поступил, ожидается начало его приготовления")]
        [PropertyTypeKey("Idle")]
        public SoundConfig IdleKitchenOrder { get; set; } = new();

        /// <summary>
        /// Processing1 to Processing4 are four separate cooking stages, each with its own
        /// SoundConfig, while the balancer config has an entry only for Processing1.
        /// </summary>
        [PropertyName("Готовится-1")]
        [PropertySpeech("Готовится-1 заказ № {0}")]
        [PropertyTypeKey("Processing1")]
        public SoundConfig Processing1KitchenOrder { get; set; } = new();

        [PropertyName("Готовится-2")]
        [PropertySpeech("Готовится-2 заказ № {0}")]
        [PropertyTypeKey("Processing2")]
        public SoundConfig Processing2KitchenOrder { get; set; } = new();

        [PropertyName("Готовится-3")]
        [PropertySpeech("Готовится-3 заказ № {0}")]
        [PropertyTypeKey("Processing3")]
        public SoundConfig Processing3KitchenOrder { get; set; } = new();

        [PropertyName("Готовится-4")]
        [PropertySpeech("Готовится-4 заказ № {0}")]
        [PropertyTypeKey("Processing4")]
        public SoundConfig Processing4KitchenOrder { get; set; } = new();

        /// <summary>
        /// Processed keeps a {0} slot in its template, unlike Served below.
        /// </summary>
        [PropertyName("Заказ полностью приготовлен")]
        [PropertySpeech("Заказ № {0} полностью приготовлен")]
        [PropertyTypeKey("Processed")]
        public SoundConfig ProcessedKitchenOrder { get; set; } = new();

        /// <summary>
        /// Served is the last entry and the only state entry whose template has no {0} slot.
        /// </summary>
        [PropertyName("Блюдо выдано гостю/на раздачу")]
        [PropertySpeech("Блюдо выдано гостю/на раздачу")]
        [PropertyTypeKey("Served")]
        public SoundConfig ServedKitchenOrder { get; set; } = new();
    }
}

using System.ComponentModel;
using System.Runtime.Serialization;

namespace MelraVik.Common.Enums
{
    public enum BalanserStatus
    {
        Waiting,
        TimeToCook,
        Processing,
        Served,
        Processed
    }

    /// <summary>
    /// Each EnumMember value is the member name with a lowercase first letter. These keys differ
    /// from the PropertyTypeKey strings on ReserveOrderConfig, for example "reserveCreated" against
    /// "reserve_New".
    /// </summary>
    enum BookingOrderEventType
    {
        [EnumMember(Value = "reserveCreated")]
        ReserveCreated,
        [EnumMember(Value = "banquetCreated")]
        BanquetCreated,
        [EnumMember(Value = "reserveTimeChanged")]
        ReserveTimeChanged,
        [EnumMember(Value = "reserveDurationChanged")]
        ReserveDurationChanged,
        [EnumMember(Value = "reserveTableChanged")]
        ReserveTableChanged,
        [EnumMember(Value = "reserveGuestsChanged")]
        ReserveGuestsChanged,
        [EnumMember(Value = "reserveClientChanged")]
        ReserveClientChanged,
        [EnumMember(Value = "reserveCommentChanged")]
        ReserveCommentChanged,
        [EnumMember(Value = "reservePrepReminder")]
        ReservePrepReminder,
        [EnumMember(Value = "reserveStartTimeReached")]
        ReserveStartTimeReached,
        [EnumMember(Value = "reserveActivated")]
        ReserveActivated,
        [EnumMember(Value = "reserveCancelled")]
        ReserveCancelled,
        [EnumMember(Value = "reserveNoShow")]
        ReserveNoShow,
        [EnumMember(Value = "reserveClientRefused")]
        ReserveClientRefused,
        [EnumMember(Value = "reserveRestored")]
        ReserveRestored,
        [EnumMember(Value = "banquetStarted")]
        BanquetStarted,
        [EnumMember(Value = "banquetClosed")]
        BanquetClosed,
        [EnumMember(Value = "reserveBoundToOrder")]
        ReserveBoundToOrder,
        [EnumMember(Value = "reserveOrderDetached")]
        ReserveOrderDetached,
        [EnumMember(Value = "banquetTableChanged")]
        BanquetTableChanged,
        [EnumMember(Value = "banquetPrepaymentAdded")]
        BanquetPrepaymentAdded,
        [EnumMember(Value = "banquetPrepaymentAdjusted")]
        BanquetPrepaymentAdjusted,
        [EnumMember(Value = "banquetOrderUpdated")]
        BanquetOrderUpdated,
        [EnumMember(Value = "reserveCardPrinted")]
        ReserveCardPrinted
    }
    /// <summary>
    /// The Description text is the display name; the member names themselves differ in case style.
    /// </summary>
    public enum Category
    {
        [Description("Заказы и блюда")]
        orders_and_dishes,
        [Description("Бронирование")]
        Booking
    }

    /// <summary>
    /// One status-change member for each kitchen stage, from Idle through Processed.
    /// </summary>
    public enum KitchenOrderChanges
    {
        NoChanges,
        New,
        IdleStatusChanges,
        Processing1StatusChanges,
        Processing2StatusChanges,
        Processing3StatusChanges,
        Processing4StatusChanges,
        ServedStatusChanges,
        ProcessedStatusChanges,
        // Names under which KitchenOrderStateGrowthChecker reports the stage that grew.
        NewOrder = IdleStatusChanges, NewProcessing1 = Processing1StatusChanges, NewProcessing2 = Processing2StatusChanges,
        NewProcessing3 = Processing3StatusChanges, NewProcessing4 = Processing4StatusChanges,
        NewServed = ServedStatusChanges, NewProcessed = ProcessedStatusChanges
    }
    /// <summary>
    /// The last six members were added on one line after Cancelled. Their numeric values follow on
    /// from NewDeliveryPickup, so ChequePrinted is 12.
    /// </summary>
    public enum DeliveryChangesStatus
    {
        NoChanges,
        New,
        Confirmed,
        CookingStarted,
        CookingCompleted,
        Packed,
        OnWay,
        Delivered,
        Closed,
        Cancelled,
        Waiting,
        NewDeliveryPickup,
        ChequePrinted, CookingState, Unconfirmed, DeliveryCourierAssigned, PreparedState, PackedState,
        // Pickup stages, and the names under which the delivery handler and DeliveryOrderRules
        // set and read the members above.
        PickupCooking, PickupPrepared, PickupPacked,
        None = NoChanges, PickupNew = NewDeliveryPickup, Cooking = CookingStarted, Prepared = PreparedState,
        Printed = ChequePrinted, CourierAssigned = DeliveryCourierAssigned,
        DeliveryStatusCookingCompleted = CookingCompleted, DeliveryStatusPacked = Packed,
        DeliveryStatusOnWay = OnWay, DeliveryStatusDelivered = Delivered, DeliveryStatusClosed = Closed,
        DeliveryStatusCancelled = Cancelled, DeliveryStatusWaiting = Waiting
    }
    /// <summary>
    /// Description holds the display text for each order type.
    /// </summary>
    enum OrderType
    {
        [Description("обычный")]
        dineIn,
        [Description("доставка")]
        delivery,
        [Description("самовывоз")]
        takeout,
    }

    /// <summary>
    /// Every member carries an EnumMember key, which GetKey and FromKey read. A new member without
    /// one has GetKey fall back to its name and can never be found by FromKey.
    /// </summary>
    public enum OrderEventType
    {
        [EnumMember(Value = "orderCreatedCommon")]
        OrderCreatedCommon,

        [EnumMember(Value = "orderCreatedDeliveryCourier")]
        OrderCreatedDeliveryCourier,

        [EnumMember(Value = "orderCreatedDeliveryPickup")]
        OrderCreatedDeliveryPickup,

        [EnumMember(Value = "orderServiceChequePrinted")]
        OrderServiceChequePrinted,

        [EnumMember(Value = "dishPrintedToKitchen")]
        DishPrintedToKitchen,

        [EnumMember(Value = "dishCookingStarted")]
        DishCookingStarted,

        [EnumMember(Value = "dishCookingProgress")]
        DishCookingProgress,

        [EnumMember(Value = "dishReady")]
        DishReady,

        [EnumMember(Value = "dishServed")]
        DishServed,

        [EnumMember(Value = "orderAllDishesReady")]
        OrderAllDishesReady,

        [EnumMember(Value = "deliveryStatusUnconfirmed")]
        DeliveryStatusUnconfirmed,

        [EnumMember(Value = "deliveryStatusNew")]
        DeliveryStatusNew,

        [EnumMember(Value = "deliveryStatusWaiting")]
        DeliveryStatusWaiting,

        [EnumMember(Value = "deliveryStatusOnWay")]
        DeliveryStatusOnWay,

        [EnumMember(Value = "deliveryStatusDelivered")]
        DeliveryStatusDelivered,

        [EnumMember(Value = "deliveryStatusClosed")]
        DeliveryStatusClosed,

        [EnumMember(Value = "deliveryStatusCancelled")]
        DeliveryStatusCancelled,

        [EnumMember(Value = "deliveryCourierAssigned")]
        DeliveryCourierAssigned,

        [EnumMember(Value = "orderBillPrinted")]
        OrderBillPrinted,

        [EnumMember(Value = "orderBillCancelled")]
        OrderBillCancelled,

        [EnumMember(Value = "orderPaymentAdded")]
        OrderPaymentAdded,

        [EnumMember(Value = "orderClosed")]
        OrderClosed,

        [EnumMember(Value = "orderStorned")]
        OrderStorned,

        [EnumMember(Value = "orderServiceTypeChanged")]
        OrderServiceTypeChanged,

        [EnumMember(Value = "orderSplittedByCashRegisters")]
        OrderSplittedByCashRegisters,

        [EnumMember(Value = "orderSumChanged")]
        OrderSumChanged,

        [EnumMember(Value = "orderClientChanged")]
        OrderClientChanged,

        [EnumMember(Value = "paymentScreenOpened")]
        PaymentScreenOpened,

        [EnumMember(Value = "childOrderCreated")]
        ChildOrderCreated

    }
    /// <summary>
    /// The trailing comments give each member's numeric value, from 0 up to 33. Inserting a member
    /// shifts every value after it.
    /// </summary>
    public enum KitchenOrderStatus
    {
        NoChanges,                // 0: Нет изменений
        New,                      // 1: Заказ был только что создан и т.д. и т.п.
        Idle,                     // 2: Повар ничего не начал готовить по данному заказу
        Processing1,              // 3: Повар приступил к готовке первого статуса
        Processing2,              // 4: Повар приступил к готовке второго статуса
        Processing3,              // 5: Повар приступил к готовке третьего статуса
        Processing4,              // 6: Повар приступил к готовке четвёртого статуса
        Processed,                // 7: Блюдо готово и может быть выдано
        Served,                   // 8: Блюдо выдано и больше на кухне не отображается

        /// <summary>
        /// From here on the members name single events rather than stages.
        /// </summary>
        DishPrintedToKitchen,     // 9: Блюдо (DishId) напечатано на кухне
        DishCookingStarted,       // 10: Начало приготовления блюда
        DishCookingProgress,      // 11: Прогресс выполнения DishProgressJson
        DishReady,                // 12: Поварами все Prepared галки выполнены (готово к выдаче)
        DishServed,               // 13: Блюдо подано гостю (Served = true)
        OrderAllDishesReady,      // 14: Все блюда заказа готовы

        OrderBillPrinted,          // 15: Пречек напечатан
        OrderBillCancelled,        // 16: Пречек отменён

        OrderPaymentAdded,         // 17: Заказ оплачен
        OrderClosed,               // 18: Заказ закрыт
        OrderStorned,              // 19: Заказ сторнирован
        RemovedKitchenOrder,       // 20: Удаление заказа на кухне

        OrderServiceTypeChanged,   // 21: Тип заказа был изменен
        OrderSplittedByCashRegisters, // 22: Объединить и разбить на кассе
        OrderSumChanged,           // 23: Изменение суммы заказа
        OrderClientChanged,        // 24: Изменения в заказе, не касающиеся блюд и количества
        ChildOrderCreated,         // 25: Было создано новое подразделение
        PaymentScreenOpened,       // 26: Зашли на экран оплаты
        /// <summary>
        /// Stages of one dish; these sit apart from the order-level stages Idle through Served.
        /// </summary>
        IdleKitchenOrder,          // 27: Блюдо в ожидании готовки
        Processing1KitchenOrder,   // 28: Блюдо в процессе 1 готовки
        Processing2KitchenOrder,   // 29: Блюдо в процессе 2 готовки
        Processing3KitchenOrder,   // 30: Блюдо в процессе 3 готовки
        Processing4KitchenOrder,   // 31: Блюдо в процессе 4 готовки
        ProcessedKitchenOrder,     // 32: Блюдо готово и ожидает выдачи
        ServedKitchenOrder         // 33: Блюдо уже выдано гостю
    }
}

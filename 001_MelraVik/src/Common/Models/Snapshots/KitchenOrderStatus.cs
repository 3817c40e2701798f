namespace MelraVik.Common.Models.Snapshots
{
    /// <summary>
    /// Up to ServedKitchenOrder this copy lists the same members in the same order, with the same
    /// values, as KitchenOrderStatus in MelraVik.Common.Enums. They are still separate types, so a value
    /// from one must be converted before use as the other.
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
        /// These members mirror Idle through Served but apply to a single dish.
        /// </summary>
        IdleKitchenOrder,          // 27: Блюдо в ожидании готовки
        Processing1KitchenOrder,   // 28: Блюдо в процессе 1 готовки
        Processing2KitchenOrder,   // 29: Блюдо в процессе 2 готовки
        Processing3KitchenOrder,   // 30: Блюдо в процессе 3 готовки
        Processing4KitchenOrder,   // 31: Блюдо в процессе 4 готовки
        ProcessedKitchenOrder,     // 32: Блюдо готово и ожидает выдачи
        ServedKitchenOrder,        // 33: Блюдо уже выдано гостю
        /// <summary>
        /// Only in this copy: the stage ranges that DeliveryOrderRules voices for delivery.
        /// </summary>
        CookingStarted, Packed, Waiting, Delivered
    }
}

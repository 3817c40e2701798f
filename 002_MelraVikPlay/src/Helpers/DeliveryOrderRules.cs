/*
 * Holds decision rules for delivery and pickup announcements: which orders the delivery handler
 * voices, which status and courier changes to announce, which phrases to suppress for pickup or
 * when packing is off, and when a delivery is finished, late or already announced. Apart from the
 * order overload of IsVoicedByDeliveryHandler, which reads the live plugin configuration, the
 * methods use only their arguments, so callers compare a saved snapshot with current values by
 * passing both in. IsSnapshotChanged agrees with GetChanges except when a courier id goes from a
 * value to null, which changes the snapshot but yields no event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelraVik.Common.Enums;
using MelraVik.Common.Models.Configs;
using MelraVik.Common.Models.Snapshots;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using KitchenOrderStatus = MelraVik.Common.Models.Snapshots.KitchenOrderStatus;

namespace MelraVik.Play.Helpers
{
    /// <summary>
    /// Правила озвучки delivery-статусов, курьера и pickup-заказов.
    /// </summary>
    public static class DeliveryOrderRules
    {
        /// <summary>Обработчику доставки нужны только заказы доставки курьером и самовывоза.</summary>
        public static bool IsDeliveryServiceType(OrderServiceTypes? serviceType)
            => serviceType == OrderServiceTypes.DeliveryByCourier || serviceType == OrderServiceTypes.DeliveryPickUp;

        /// <summary>Заказ является доставкой или самовывозом; <c>null</c> не является.</summary>
        public static bool IsDeliveryOrder(IOrder order)
            => order != null && IsDeliveryServiceType(order.OrderType?.OrderServiceType);

        /// <summary>Тип обслуживания — самовывоз.</summary>
        public static bool IsPickup(OrderServiceTypes? serviceType)
            => serviceType == OrderServiceTypes.DeliveryPickUp;

        /// <summary>Статусы доставки, которые не озвучиваются для самовывоза.</summary>
        public static bool IsSkippedForPickup(DeliveryStatus status)
            => status == DeliveryStatus.Waiting || status == DeliveryStatus.OnWay || status == DeliveryStatus.Delivered;

        /// <summary>Событие готовности заказа: упаковка, если статус упаковки включён, иначе завершение приготовления.</summary>
        public static DeliveryChangesStatus GetPackedChangesStatus(bool packedStatusEnabled)
        {
            // With packing disabled, the order is announced as ready when cooking completes
            // instead.
            if (!packedStatusEnabled)
                return DeliveryChangesStatus.DeliveryStatusCookingCompleted;
            return DeliveryChangesStatus.DeliveryStatusPacked;
        }

        /// <summary>
        /// Фразы, которые не нужно озвучивать: курьерские статусы для самовывоза и фраза упаковки при выключенном статусе упаковки.
        /// </summary>
        public static List<SoundConfig> GetSkippedPhrases(DeliveryOrderConfig deliveryOrderConfig, bool isPickup, bool packedStatusEnabled)
        {
            // For a pickup order with packing on, the list holds the four courier-side phrases;
            // for a courier delivery with packing on, it is empty; packing off adds the packed
            // phrase in either case.
            var phrases = new List<SoundConfig>();
            if (isPickup)
            {
                phrases.Add(deliveryOrderConfig.DeliveryStatusWaiting);
                phrases.Add(deliveryOrderConfig.DeliveryCourierAssigned);
                phrases.Add(deliveryOrderConfig.DeliveryStatusOnWay);
                phrases.Add(deliveryOrderConfig.DeliveryStatusDelivered);
            }

            if (!packedStatusEnabled)
                phrases.Add(deliveryOrderConfig.PackedStateOrder);

            return phrases;
        }

        /// <summary>
        /// Заказ доставки озвучивается обработчиком доставки только при включенной настройке; отсутствующая
        /// настройка считается выключенной.
        /// </summary>
        /// <param name="serviceType">Тип обслуживания заказа.</param>
        /// <param name="deliveryOrderConfig">Настройки озвучки доставки.</param>
        /// <returns>Включение соответствующего типа доставки.</returns>
        public static bool IsVoicedByDeliveryHandler(OrderServiceTypes? serviceType, DeliveryOrderConfig deliveryOrderConfig)
            => IsDeliveryServiceType(serviceType) && (deliveryOrderConfig?.IsEnable ?? false);

        /// <summary>
        /// Overload для заказа: читает текущие настройки доставки и применяет тот же guard типа и включения.
        /// </summary>
        /// <param name="order">Заказ для проверки; для <c>null</c> возвращается <c>false</c>.</param>
        /// <returns>Включение типа доставки заказа.</returns>
        public static bool IsVoicedByDeliveryHandler(IOrder order)
        {
            // The config is read live from PluginConfigManager.Current; if it is missing or its
            // Versions is not V1, config is null and the order is treated as not voiced.
            var config = ((PluginConfigManager.Current?.Versions as V1))?.DeliveryOrderConfig;
            return order != null && IsVoicedByDeliveryHandler(order.OrderType?.OrderServiceType, config);
        }

        /// <summary>Assigned означает появление курьера, отличного от сохраненного; отсутствующий текущий id не даёт события.</summary>
        public static bool IsCourierAssigned(Guid? savedCourierId, Guid? currentCourierId)
            => currentCourierId.HasValue && currentCourierId != savedCourierId;

        /// <summary>
        /// Возвращает только актуальные изменения snapshot-а доставки, без чтения Front API.
        /// Событие назначения курьера идёт перед сменой статуса.
        /// </summary>
        /// <param name="savedStatus">Последний сохраненный статус из snapshot.</param>
        /// <param name="savedCourierId">Последний известный назначенный courier id.</param>
        /// <param name="currentStatus">Актуальный delivery status.</param>
        /// <param name="currentCourierId">Актуальный назначенный courier id.</param>
        /// <returns>Список событий; может быть пустым.</returns>
        public static List<DeliveryChangesStatus> GetChanges(
            DeliveryChangesStatus savedStatus,
            Guid? savedCourierId,
            DeliveryChangesStatus currentStatus,
            Guid? currentCourierId)
        {
            var changes = new List<DeliveryChangesStatus>();
            // The courier event comes first, so an assignment and a status change seen in one
            // comparison are announced in that order; e.g. saved (DeliveryStatusCookingCompleted,
            // null) and current (DeliveryStatusPacked, some id) give [CourierAssigned,
            // DeliveryStatusPacked].
            if (IsCourierAssigned(savedCourierId, currentCourierId))
                changes.Add(DeliveryChangesStatus.CourierAssigned);

            // Only the current status is added, so statuses passed through between two comparisons
            // are not announced.
            if (currentStatus != savedStatus)
                changes.Add(currentStatus);

            return changes;
        }

        /// <summary>
        /// Проверяет, изменился ли snapshot доставки: статус или назначенный курьер.
        /// </summary>
        /// <param name="savedStatus">Статус из снапшота.</param>
        /// <param name="savedCourierId">Последний известный назначенный курьер; <c>null</c>, если не был назначен.</param>
        /// <param name="currentStatus">Актуальный статус.</param>
        /// <param name="currentCourierId">Актуальный назначенный курьер; <c>null</c>, если не назначен.</param>
        public static bool IsSnapshotChanged(
            DeliveryChangesStatus savedStatus,
            Guid? savedCourierId,
            DeliveryChangesStatus currentStatus,
            Guid? currentCourierId)
        {
            if (currentStatus != savedStatus)
                return true;
            // Unlike IsCourierAssigned, removing the courier (value to null) also counts as a
            // change, so the snapshot is updated without any event being voiced.
            return currentCourierId != savedCourierId;
        }

        /// <summary>Завершённая доставка: закрыта или отменена.</summary>
        public static bool IsDeliveryFinished(DeliveryStatus status)
            => status == DeliveryStatus.Cancelled || status == DeliveryStatus.Closed;

        /// <summary>Pre-generation skip: завершённые и доставленные заказы не нужно прогревать.</summary>
        public static bool IsPreGenerationSkipped(DeliveryStatus status)
            => IsDeliveryFinished(status) || status == DeliveryStatus.Delivered;

        /// <summary>Пустые события доставки не считаются finished; только явный <c>DeliveryStatusDelivered</c> или <c>DeliveryStatusCancelled</c> является финальным сигналом доставки.</summary>
        public static bool IsFinished(IEnumerable<DeliveryChangesStatus> changes)
            => changes != null && changes.Any(change => IsFinished(change));

        /// <summary>
        /// Only the Delivered and Cancelled change statuses are final here, while
        /// IsDeliveryFinished on the Front API status uses Cancelled and Closed.
        /// </summary>
        public static bool IsFinished(DeliveryChangesStatus status)
            => status == DeliveryChangesStatus.DeliveryStatusDelivered || status == DeliveryChangesStatus.DeliveryStatusCancelled;

        /// <summary>Опоздание доставки: пока приготовление не завершено и доставка не финальна, сравнивает время от <see cref="DeliverySnapshot.CookingCompletedTime"/> с таймаутом в минутах.</summary>
        public static bool IsLate(DeliverySnapshot snapshot, DateTime now, int timeoutMinutes)
        {
            // A delivery is never late once OrderCookingFinishTime is set or the snapshot status
            // is Delivered or Cancelled.
            if (snapshot == null || snapshot.OrderCookingFinishTime != null || IsFinished(snapshot.Status))
                return false;
            // The comparison is strict: with a 30-minute timeout, exactly 30 minutes after
            // CookingCompletedTime is not yet late, but 30 minutes and 1 second is.
            return now - snapshot.CookingCompletedTime > TimeSpan.FromMinutes(timeoutMinutes);
        }

        /// <summary>Отмена уже озвучена, если было уведомление или сохраненный статус — отмена.</summary>
        public static bool IsCancellationAlreadyVoiced(bool notified, DeliveryChangesStatus? savedStatus)
            => notified || savedStatus == DeliveryChangesStatus.DeliveryStatusCancelled;

        /// <summary>Кухонный заказ относится к доставке: при наличии базового заказа проверяется он, иначе serviceType из самого <see cref="IKitchenOrder"/>.</summary>
        public static bool IsDeliveryKitchenOrder(IOrder baseOrder, IKitchenOrder kitchenOrder)
            => baseOrder == null ? IsDeliveryServiceType(kitchenOrder?.OrderType?.OrderServiceType) : IsDeliveryOrder(baseOrder);

        /// <summary>
        /// Delivery completion suppression is number-based by design: another open delivery with the same number must keep current stage voicing for the archived order.
        /// Тот же id — продолжение того же заказа, не конкурирующая доставка.
        /// </summary>
        public static bool IsNumberUsedByOtherActiveDelivery(Guid orderId, int orderNumber, IEnumerable<(Guid OrderId, int OrderNumber, DeliveryStatus Status)> deliveries)
            => deliveries != null && deliveries.Any(delivery => delivery.OrderId != orderId && delivery.OrderNumber == orderNumber && !IsDeliveryFinished(delivery.Status));

        /// <summary>
        /// Статусы кухни, которые озвучиваются для доставки.
        /// </summary>
        public static bool IsKitchenStatusVoicedForDelivery(KitchenOrderStatus status)
            => (status >= KitchenOrderStatus.CookingStarted && status <= KitchenOrderStatus.Packed)
                || (status >= KitchenOrderStatus.Waiting && status <= KitchenOrderStatus.Delivered);
    }
}

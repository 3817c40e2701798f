/*
 * Describes one event rule: the kind of object and source it covers, status filters kept as
 * comma-separated strings, free-form properties, and an EventSettings block with voice, file,
 * generation-mask, text and handler choices. Statuses turns the filters into one list of trimmed
 * status names, and AnyStatus tells whether some filter was left blank.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Organization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelraVik.Play.Models
{
    public class EventDescription
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }

        /// <summary>
        /// Заказ
        /// Резерв
        /// Банкет
        /// Касса
        /// Телефонный звонок
        /// </summary>
        public string ObjectType { get; set; }
        public string Source { get; set; }

        public List<string> ServiceTypeFilter { get; set; }

        public string OrderStatusFilter { get; set; }

        public string KitchenStatusFilter { get; set; }

        public Dictionary<string, string> Properties { get; set; }

        public EventSettings Settings { get; set; }

        public string ReserveStatusFilter { get; set; }

        public string DeliveryStatusFilter { get; set; }

        public string DeliveryStageFilter { get; set; }

        public string ReserveСancelReason { get; set; }

        public bool ShouldRemind { get; set; }

        /// <summary>
        /// True as soon as one of the reserve, order, kitchen or delivery-stage filters is null or
        /// whitespace; DeliveryStatusFilter is not part of this test.
        /// </summary>
        public bool AnyStatus => string.IsNullOrWhiteSpace(ReserveStatusFilter)
            || string.IsNullOrWhiteSpace(OrderStatusFilter)
            || string.IsNullOrWhiteSpace(KitchenStatusFilter)
            || string.IsNullOrWhiteSpace(DeliveryStageFilter);

        /// <summary>
        /// Признак обработки заказов
        /// по назначенному курьеру.
        /// </summary>
        public bool CourierAssigned { get; set; }
        public string CourierAssignedValue { get; internal set; }

        public List<String> Statuses()
        {
            // The match is ordinal and case-sensitive, so every other category, null included,
            // merges the delivery, order and kitchen filters below.
            if (Category != "ReserveCancelReason")
            {
                // Example: DeliveryStageFilter null, DeliveryStatusFilter "A, B",
                // OrderStatusFilter "" and KitchenStatusFilter "C" join to ",A, B,,C", which
                // splits and trims to [A, B, C]; null filters join as empty text.
                return string.Join(",", new[]
                    {
                    DeliveryStageFilter,
                    DeliveryStatusFilter,
                    OrderStatusFilter,
                    KitchenStatusFilter
                    })
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToList();
            }

            // A null reserve filter gives an empty list.
            return (ReserveStatusFilter ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                      .Select(s => s.Trim()).ToList();
        }
    }

    public class EventSettings
    {
        public string Name { get; set; }

        public Guid? VoiceId { get; set; }

        /// <summary>
        /// "static_resource" - голос, не привязанный к шаблону
        /// "tts" - голос, привязонный к шаблону         
        /// </summary>
        public string VoiceType { get; set; }

        public string FileUrl { get; set; }

        public string GenerationMask { get; set; }

        public string TTS { get; set; }

        public Guid? HandlerId { get; set; }

        public List<string> OutputDeviceHashes { get; set; }

        public Dictionary<string, string> RefDisplayHashes { get; set; }
    }
}

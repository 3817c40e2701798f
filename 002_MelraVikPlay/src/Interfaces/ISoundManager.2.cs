/*
 * Creates speech audio from text with an optional speaker, pre-generates sounds for an entity or
 * order number, and drops generated orders by id or by age.
 */
using System;
using System.Threading.Tasks;
using MelraVik.Common.Enums;

namespace MelraVik.Play.Interfaces
{
    public interface ISoundManager
    {
        Task<byte[]> CreateSound(string text, string speakerName = null);
        Task GenerateSounds(
            int? parts = null,
            Guid? entityId = null,
            int? orderNumber = null,
            object entity = null,
            EntityType? entityType = null);
        void RemoveOrder(Guid orderId);
        void CleanupExpiredOrders(TimeSpan maxAge);
    }
}

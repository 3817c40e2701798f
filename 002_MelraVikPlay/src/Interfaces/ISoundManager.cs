/*
 * Creates speech sounds from text with an optional speaker, pre-generates sounds for an order or
 * other entity with every argument optional, and drops cached sounds per order or by age.
 */
using System;
using System.Threading.Tasks;

namespace MelraVik.Play.Interfaces
{
    public interface ISoundManager
    {
        Task<byte[]> CreateSound(string text, string speakerName = null);
        Task GenerateSounds(int? parts = default(int?), Guid? entityId = default(Guid?), int? orderNumber = default(int?), object entity = default(object), Common.Enums.EntityType? entityType = default(Common.Enums.EntityType?));
        /// <summary>Remove all cached sounds for an order</summary>
        void RemoveOrder(Guid orderId);
        /// <summary>Remove cached sounds older than maxAge (periodic cleanup)</summary>
        void CleanupExpiredOrders(TimeSpan maxAge);
    }
}

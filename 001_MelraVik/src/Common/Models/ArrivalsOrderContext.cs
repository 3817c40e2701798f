namespace MelraVik.Common.Models
{
    /// <summary>
    /// Order data that Arrivals screens filter by, and the order ids sent with a sound. Ids are
    /// lowercase GUID text; any field may be null when the order does not carry it.
    /// </summary>
    public class ArrivalsOrderContext
    {
        public string SourceName { get; set; }
        public string OrderServiceType { get; set; }
        public string OrderTypeId { get; set; }
        public string OrderTypeName { get; set; }
        public string TableNumber { get; set; }
        public string TerminalGroupId { get; set; }
        public string OrderId { get; set; }
        public string KitchenOrderId { get; set; }
    }
}

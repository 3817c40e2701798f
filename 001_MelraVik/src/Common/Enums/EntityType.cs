namespace MelraVik.Common.Enums
{
    /// <summary>
    /// Kind of entity an announcement belongs to; it selects how the entity is fetched, which
    /// config's phrases apply and which id set (reservations or orders) records it.
    /// </summary>
    public enum EntityType
    {
        Default,
        Order,
        StandingOrder,
        OrderType,
        Banquet,
        KitchenOrder,
        Kitchen,
        Front,
        Runner,
        Delivery,
        DeliveryOrder,
        Reserve,
        Booking,
        Table
    }
}

// Stand-in for the host's API (Brarovo.Front.Api.Data.Organization): the POS front program is not here.
using System;

namespace Brarovo.Front.Api.Data.Organization
{
    /// <summary>
    /// Service category of an order type. Common is an order served in the restaurant.
    /// </summary>
    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryPickUp
    }

    public interface IOrderType
    {
        string Name { get; }

        OrderServiceTypes OrderServiceType { get; }
    }

    public class OrderType : IOrderType
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }

    public class Terminal : ITerminal
    {
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }

        ITerminal MainTerminal { get; }
    }

    public class TerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public ITerminal MainTerminal { get; set; }
    }

    /// <summary>
    /// Settings of the restaurant this front belongs to.
    /// </summary>
    public interface IRestaurant
    {
        /// <summary>
        /// True when a delivery order can be marked Packed while it is still cooking.
        /// </summary>
        bool PackedStatusOnCookingEnabled { get; }
    }

    public class Restaurant : IRestaurant
    {
        public bool PackedStatusOnCookingEnabled { get; set; }
    }
}

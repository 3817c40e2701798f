/*
 * Defines two versioned root settings models, V1 and V2, that have the same shape except for the
 * default VersionType string. Each creates all four order-type configs on construction, so none
 * starts null.
 */
using MelraVik.Common.Attributes;
using MelraVik.Common.Models.Configs;

namespace MelraVik.Common.Models.Configs;

public class V1 : IVersion
{
    public string VersionType { get; set; } = "V1";

    public BalanserConfig BalanserConfig { get; set; } = new();
    public KitchenOrderConfig KitchenOrderConfig { get; set; } = new();
    public DeliveryOrderConfig DeliveryOrderConfig { get; set; } = new();
    public ReserveOrderConfig ReserveOrderConfig { get; set; } = new();
}

public class V2 : IVersion
{
    /// <summary>
    /// This default tag is the only thing that tells a new V2 apart from a new V1.
    /// </summary>
    public string VersionType { get; set; } = "V2";

    public BalanserConfig BalanserConfig { get; set; } = new();
    public KitchenOrderConfig KitchenOrderConfig { get; set; } = new();
    public DeliveryOrderConfig DeliveryOrderConfig { get; set; } = new();
    public ReserveOrderConfig ReserveOrderConfig { get; set; } = new();
}

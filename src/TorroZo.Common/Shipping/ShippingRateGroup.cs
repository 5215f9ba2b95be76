namespace TorroZo.Common.Shipping;

public class ShippingRateGroup : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public bool IsDefault { get; set; }

    public decimal RateCalculationBaseVolume { get; set; }

    public ShippingRateCalculationRounding QuantityRounding { get; set; }
}

public class ShippingRateGroupCollection : BaseEntityCollection<ShippingRateGroup>
{
}

// How the quantity in a rate group's base volume is rounded; the default keeps it as it is.
public enum ShippingRateCalculationRounding
{
    RoundUp = 1,
    RoundNearest = 2,
    RoundDown = 3
}

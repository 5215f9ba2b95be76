namespace TorroZo.Common.Shipping;

// An address location that a shipping method is limited to (or excluded from), with the location's name.
public class ShippingMethodLocation : BaseEntity
{
    public long ShippingMethodId { get; set; }

    public long AddressLocationId { get; set; }

    public bool IsExclusion { get; set; }

    public string AddressLocationName { get; set; }
}

public class ShippingMethodLocationCollection : BaseEntityCollection<ShippingMethodLocation>
{
}

public class ShippingMethodLocationQuery
{
    public long ShippingMethodId { get; set; }

    public string NameKeywords { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

namespace TorroZo.Common.Shipping;

// A country that a shipping method is limited to (or excluded from), with the country's names.
public class ShippingMethodCountry : BaseEntity
{
    public long ShippingMethodId { get; set; }

    public long CountryId { get; set; }

    public bool IsExclusion { get; set; }

    public string CountryName { get; set; }

    public string CountryThreeLetterIsoCode { get; set; }
}

public class ShippingMethodCountryCollection : BaseEntityCollection<ShippingMethodCountry>
{
}

public class ShippingMethodCountryQuery
{
    public long ShippingMethodId { get; set; }

    public string NameKeywords { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

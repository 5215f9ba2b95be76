namespace TorroZo.Common.Shipping;

// A site that a shipping method is limited to (or excluded from), with the site's names.
public class ShippingMethodSite : BaseEntity
{
    public long ShippingMethodId { get; set; }

    public long SiteId { get; set; }

    public bool IsExclusion { get; set; }

    public string SiteName { get; set; }

    public string SiteDefaultDomainName { get; set; }
}

public class ShippingMethodSiteCollection : BaseEntityCollection<ShippingMethodSite>
{
}

public class ShippingMethodSiteQuery
{
    public long ShippingMethodId { get; set; }

    public string NameKeywords { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

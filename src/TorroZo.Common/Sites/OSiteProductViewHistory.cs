/*
 * Records visits to product pages on a site, with the visitor known by user id, cookie or client
 * fingerprint, and the variant that was seen. SiteProductViewHistorySearchQuery filters such
 * visits by visitor and an optional time range with paging, and ViewedOSiteProduct joins a site
 * product with the details of one visit.
 */
namespace TorroZo.Common.Sites;

// One visit of a product page by a user, a cookie or a client fingerprint.
public class OSiteProductViewHistory : BaseEntity
{
    public long AccountId { get; set; }

    public long SiteId { get; set; }

    public long ProductId { get; set; }

    public long ProductVariantId { get; set; }

    public long UserId { get; set; }

    public Guid CookieId { get; set; }

    public string ClientFingerprint { get; set; }

    public DateTime VisitedOnUtc { get; set; }
}

public class OSiteProductViewHistoryCollection : BaseEntityCollection<OSiteProductViewHistory>
{
}

public class SiteProductViewHistorySearchQuery
{
    public long AccountId { get; set; }

    public long SiteId { get; set; }

    public long UserId { get; set; }

    public Guid CookieId { get; set; }

    public string ClientFingerprint { get; set; }

    /// <summary>
    /// Both bounds are nullable, so either end of the range can be left open.
    /// </summary>
    public DateTime? ViewHistoryFromUtc { get; set; }

    public DateTime? ViewHistoryToUtc { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

public class ViewedOSiteProduct : OSiteProduct
{
    public long ViewId { get; set; }

    public Guid CookieId { get; set; }

    public long UserId { get; set; }

    public DateTime VisitedOnUtc { get; set; }

    public long VisitedProductVariantId { get; set; }
}

public class ViewedOSiteProductCollection : BaseEntityCollection<ViewedOSiteProduct>
{
}

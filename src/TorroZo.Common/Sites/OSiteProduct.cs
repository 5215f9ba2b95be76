/*
 * Extends a product with its place on one site: language, a default permalink and all its
 * permalinks, its category associations with featured and new flags and their expiry times, and
 * the navigation items for its categories and their parents. SiteProductSearchQuery holds the
 * filters and paging for site product lookups, and OSiteProductAndRoute pairs a category
 * association with its routes.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Products;

namespace TorroZo.Common.Sites;

// A product as a site shows it: with its permalinks and the site's categories it sits in.
public class OSiteProduct : Product
{
    public long SiteId { get; set; }

    public long LanguageId { get; set; }

    public long DefaultLanguageId { get; set; }

    public OSiteRoute DefaultPermalink { get; set; }

    public OSiteRouteCollection Permalinks { get; set; }

    public OSiteProductCategoryAssociationCollection SiteProductCategoryAssociations { get; set; }

    public OSiteNavigationItemCollection AssociatedSiteProductCategories { get; set; }

    public OSiteNavigationItemCollection ParentSiteProductCategories { get; set; }

    /// <summary>
    /// Always "ositeproduct": nameof is fixed at compile time, so ViewedOSiteProduct, which derives
    /// from this type, reports the same name.
    /// </summary>
    public string SearchIndexName => nameof(OSiteProduct).ToLower();
}

public class OSiteProductCollection : BaseEntityCollection<OSiteProduct>
{
}

public class SiteProductSearchQuery
{
    public long AccountId { get; set; }

    public long SiteId { get; set; }

    public long SiteProductCategoryId { get; set; }

    public long ProductId { get; set; }

    public long[] ProductIds { get; set; }

    public long ProductVariantId { get; set; }

    public long PriceGroupId { get; set; }

    /// <summary>
    /// Null leaves the status unset.
    /// </summary>
    public EntityStatus? Status { get; set; }

    public bool IsNew { get; set; }

    public bool SkipCache { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// A product in one of the site's product categories (EntityCategories_SiteProduct).
public class OSiteProductCategoryAssociation : EntityCategoryAssociation
{
    public bool IsFeatured { get; set; }

    /// <summary>
    /// Both expiry times are non-nullable, so one left unset reads DateTime.MinValue.
    /// </summary>
    public DateTime FeaturedExpiresOnUtc { get; set; }

    public bool IsNew { get; set; }

    public DateTime NewExpiresOnUtc { get; set; }
}

public class OSiteProductCategoryAssociationCollection : BaseEntityCollection<OSiteProductCategoryAssociation>
{
}

public class OSiteProductAndRoute : OSiteProductCategoryAssociation
{
    public OSiteRouteCollection Routes { get; set; }
}

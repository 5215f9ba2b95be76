/*
 * Extends an entity category with what a site menu entry needs: the site, menu and language it
 * belongs to, the content, post category or product it leads to, its display flags and HTML, a
 * feature picture, a product count, language associations and one permalink for each kind of
 * target. OSiteNavigationItemSearchQuery holds the filters and paging for looking such items up.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Storage;

namespace TorroZo.Common.Sites;

// A menu entry of a site: an entity category of the site (EntityId) with its EntityCategories_SiteNavigation row.
public class OSiteNavigationItem : EntityCategory
{
    public long SiteId { get; set; }

    public long SiteMenuId { get; set; }

    public long LanguageId { get; set; }

    public long OriginalCategoryId { get; set; }

    public OSiteContentType SiteContentType { get; set; }

    public long SiteContentId { get; set; }

    public long SitePostCategoryId { get; set; }

    public long SiteProductId { get; set; }

    public bool IsSiteHomePage { get; set; }

    public bool IsPromotionPage { get; set; }

    /// <summary>
    /// Holds several promotion ids in one string rather than in a collection.
    /// </summary>
    public string PromotionIdsInString { get; set; }

    public bool HideInDisplay { get; set; }

    public string CssClasses { get; set; }

    public string Html { get; set; }

    public string HtmlContent { get; set; }

    public string FeatureDescription { get; set; }

    public long FeaturePictureId { get; set; }

    public FileItem FeaturePicture { get; set; }

    public int ProductCount { get; set; }

    public EntityCategoryLanguageAssociationCollection LanguageAssociations { get; set; }

    public EntityCategoryLanguageAssociationCollection ParentLanguageAssociations { get; set; }

    /// <summary>
    /// Each permalink is an OSiteRoute, whose own SiteContentType and ids name the target it leads
    /// to.
    /// </summary>
    public OSiteRoute SiteContentPermalink { get; set; }

    public OSiteRoute SitePostCategoryPermalink { get; set; }

    public OSiteRoute SiteProductCategoryPermalink { get; set; }

    public OSiteRoute PromotionProductCategoryPermalink { get; set; }

    public OSiteRoute SiteProductPermalink { get; set; }
}

public class OSiteNavigationItemCollection : BaseEntityCollection<OSiteNavigationItem>
{
}

public class OSiteNavigationItemSearchQuery
{
    public long Id { get; set; }

    public long SiteId { get; set; }

    public long MenuId { get; set; }

    /// <summary>
    /// Nullable, unlike the other ids of the query, so a query with no parent set can be told apart
    /// from one with a parent id of 0.
    /// </summary>
    public long? ParentId { get; set; }

    public long LanguageId { get; set; }

    public string NameKeywords { get; set; }

    /// <summary>
    /// Null leaves the status unset.
    /// </summary>
    public EntityStatus? Status { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public bool SkipCache { get; set; }
}

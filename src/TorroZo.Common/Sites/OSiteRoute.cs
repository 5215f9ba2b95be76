namespace TorroZo.Common.Sites;

// A permalink of a site: the url that leads to a product, a file, a page or post, or a category.
public class OSiteRoute : BaseEntity
{
    public long SiteId { get; set; }

    public OSiteContentType SiteContentType { get; set; }

    public long ProductId { get; set; }

    public long FileItemId { get; set; }

    public long SiteContentId { get; set; }

    public long EntityCategoryId { get; set; }

    public string UrlExpression { get; set; }

    public string DomainExpression { get; set; }

    public bool IsPrimary { get; set; }

    public string SearchIndexName => nameof(OSiteRoute).ToLower();

    public static string GetRouteBySitePermalinkIndexId(long siteId, string permalink, string domain = null) =>
        $"{siteId}_{permalink?.Trim().ToLower()}_{domain?.Trim().ToLower()}";
}

public class OSiteRouteCollection : BaseEntityCollection<OSiteRoute>
{
}

namespace TorroZo.Common.Sites;

// A theme bought for a site from a theme template.
public class OSiteTheme : BaseEntity
{
    public long SiteId { get; set; }

    public long ThemeTemplateId { get; set; }

    public bool IsActive { get; set; }

    public DateTime PurchasedOnUtc { get; set; }
}

public class OSiteThemeCollection : BaseEntityCollection<OSiteTheme>
{
}

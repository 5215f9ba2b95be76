namespace TorroZo.Common.Entities;

public class EntityFieldValue : BaseEntity
{
    public long EntityFieldId { get; set; }
    public EntityFieldType EntityFieldType { get; set; }
    public EntityType EntityType { get; set; }
    public long EntityId { get; set; }
    public long CustomEntityId { get; set; }
    public CustomEntityType CustomEntityType { get; set; }
    public long ClonedFromValueId { get; set; }
}

public class EntityFieldValueCollection : BaseEntityCollection<EntityFieldValue>
{
    // The cache keys of the values of a site's settings, of a theme template's settings in a theme and of
    // a site content's settings.
    public static string GetSiteSettingValuesIndex(long siteId) => $"site-setting-values-{siteId}";

    public static string GetThemeSettingValuesIndex(long themeTemplateId, long themeId) =>
        $"theme-setting-values-{themeTemplateId}-{themeId}";

    public static string GetSiteContentSettingValuesIndex(long siteContentId) =>
        $"site-content-setting-values-{siteContentId}";
}

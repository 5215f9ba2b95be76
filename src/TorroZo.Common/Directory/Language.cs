namespace TorroZo.Common.Directory;

public class Language : BaseEntity
{
}

public class LanguageCollection : BaseEntityCollection<Language>
{
    // The index ids of the languages enabled on a site and in an account.
    public static string GetLanguagesBySiteIndexId(long siteId) => $"languages_site_{siteId}";

    public static string GetLanguagesByAccountIndexId(long accountId) => $"languages_account_{accountId}";
}

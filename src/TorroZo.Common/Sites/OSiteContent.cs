namespace TorroZo.Common.Sites;

// A page or post of a site; DefaultLanguageId is the site's.
public class OSiteContent : BaseEntity
{
    public long SiteId { get; set; }

    public long AuthorUserId { get; set; }

    public string Name { get; set; }

    public string BodyContent { get; set; }

    public OSiteContentType SiteContentType { get; set; }

    // null: in no particular language, listed with the site's default language
    public long? LanguageId { get; set; }

    public long DefaultLanguageId { get; set; }

    // null: an original
    public long? OriginalContentId { get; set; }

    public long VersionId { get; set; }

    public OSiteContentVersionType VersionType { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class OSiteContentCollection : BaseEntityCollection<OSiteContent>
{
}

public enum OSiteContentVersionType
{
    None
}

// Links a version (or a translation) of a content to its original.
public class OSiteContentVersionAssociation : BaseEntity
{
    public long ContentId { get; set; }

    public long? OriginalContentId { get; set; }

    public long? LanguageId { get; set; }

    public OSiteContentVersionType VersionType { get; set; }
}

public class OSiteContentVersionAssociationCollection : BaseEntityCollection<OSiteContentVersionAssociation>
{
}

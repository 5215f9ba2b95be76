/*
 * Ties a tag to site content; SiteContentId is the owner id that ToIndexedEntityTag copies.
 */
namespace TorroZo.Common.Tags;

public class SiteContentEntityTag : EntityTag
{
    public long SiteContentId { get; set; }

    protected override long OwnerEntityId => SiteContentId;
}

public class SiteContentEntityTagCollection : BaseEntityCollection<SiteContentEntityTag>
{
}

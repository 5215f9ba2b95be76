/*
 * Ties a tag to a site product, whose SiteProductId becomes the indexed tag's owner and search id.
 */
namespace TorroZo.Common.Tags;

public class SiteProductEntityTag : EntityTag
{
    public long SiteProductId { get; set; }

    protected override long OwnerEntityId => SiteProductId;
}

public class SiteProductEntityTagCollection : BaseEntityCollection<SiteProductEntityTag>
{
}

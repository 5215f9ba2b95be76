/*
 * Ties a tag to a product, whose id becomes the owner in the index.
 */
namespace TorroZo.Common.Tags;

public class ProductEntityTag : EntityTag
{
    public long ProductId { get; set; }

    protected override long OwnerEntityId => ProductId;
}

public class ProductEntityTagCollection : BaseEntityCollection<ProductEntityTag>
{
}

/*
 * Ties a tag to a customer, whose id ToIndexedEntityTag uses as the owner.
 */
namespace TorroZo.Common.Tags;

public class CustomerEntityTag : EntityTag
{
    public long CustomerId { get; set; }

    protected override long OwnerEntityId => CustomerId;
}

public class CustomerEntityTagCollection : BaseEntityCollection<CustomerEntityTag>
{
}

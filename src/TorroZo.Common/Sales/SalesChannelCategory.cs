/*
 * Defines an account's sales channel category with a parent id, a name and a flag for whether it
 * has children.
 */
namespace TorroZo.Common.Sales;

public class SalesChannelCategory : BaseEntity
{
    public long AccountId { get; set; }

    public long ParentId { get; set; }

    public string Name { get; set; }

    public bool HasChild { get; set; }
}

public class SalesChannelCategoryCollection : BaseEntityCollection<SalesChannelCategory>
{
}

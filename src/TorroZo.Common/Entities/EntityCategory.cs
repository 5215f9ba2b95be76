namespace TorroZo.Common.Entities;

public class EntityCategory : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public EntityType EntityType { get; set; }
    public long EntityId { get; set; }
    public long ParentId { get; set; }
}

public class EntityCategoryCollection : BaseEntityCollection<EntityCategory>
{
}

// A row of an EntityCategories_* table: a category given to an entity.
public class EntityCategoryAssociation : BaseEntity
{
    public long EntityId { get; set; }
    public long EntityCategoryId { get; set; }
}

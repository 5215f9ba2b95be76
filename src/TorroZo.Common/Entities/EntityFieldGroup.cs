/*
 * A named group of custom fields that an account sets up for an entity type, with its collection.
 */
namespace TorroZo.Common.Entities;

public class EntityFieldGroup : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public EntityType EntityType { get; set; }
    public long EntityId { get; set; }
    public long ClonedFromGroupId { get; set; }
}

public class EntityFieldGroupCollection : BaseEntityCollection<EntityFieldGroup>
{
}

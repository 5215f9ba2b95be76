namespace TorroZo.Common.Tags;

public interface ITag
{
    string Name { get; }
    long TagId { get; }
}

// A tag (a row of Tags); the tags of an owner (Tags_Products, Tags_Leads, ...) derive from it.
public class EntityTag : BaseEntity, ITag
{
    public string Name { get; set; }
    public long TagId { get; set; }

    protected virtual long OwnerEntityId => 0;

    public IndexedEntityTag ToIndexedEntityTag() => new() { TagId = TagId, OwnerEntityId = OwnerEntityId };
}

public enum EntityTagOwnerType
{
    Lead,
    Product,
    Project,
    Task,
    SiteContent,
    SiteProduct,
    Target,
    Customer
}

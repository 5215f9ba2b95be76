namespace TorroZo.Common.Tags;

// A tag of an owner as the search index holds it: found by the owner's id.
public class IndexedEntityTag : BaseEntity
{
    public long TagId { get; set; }
    public long OwnerEntityId { get; set; }

    public override string SearchIndexId => OwnerEntityId.ToString();
}

public class IndexedEntityTagCollection : BaseEntityCollection<IndexedEntityTag>
{
}

/*
 * Ties a tag to a lead; LeadId becomes the indexed owner id.
 */
namespace TorroZo.Common.Tags;

public class LeadEntityTag : EntityTag
{
    public long LeadId { get; set; }

    protected override long OwnerEntityId => LeadId;
}

public class LeadEntityTagCollection : BaseEntityCollection<LeadEntityTag>
{
}

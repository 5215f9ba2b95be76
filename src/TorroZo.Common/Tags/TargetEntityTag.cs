/*
 * Ties a tag to a target; TargetId is reported as the owner for indexing.
 */
namespace TorroZo.Common.Tags;

public class TargetEntityTag : EntityTag
{
    public long TargetId { get; set; }

    protected override long OwnerEntityId => TargetId;
}

public class TargetEntityTagCollection : BaseEntityCollection<TargetEntityTag>
{
}

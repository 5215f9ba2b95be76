/*
 * Ties a tag to a project; ToIndexedEntityTag takes ProjectId as the owner id.
 */
namespace TorroZo.Common.Tags;

public class ProjectEntityTag : EntityTag
{
    public long ProjectId { get; set; }

    protected override long OwnerEntityId => ProjectId;
}

public class ProjectEntityTagCollection : BaseEntityCollection<ProjectEntityTag>
{
}

/*
 * Ties a tag to a task, indexed under TaskId as owner.
 */
namespace TorroZo.Common.Tags;

public class TaskEntityTag : EntityTag
{
    public long TaskId { get; set; }

    protected override long OwnerEntityId => TaskId;
}

public class TaskEntityTagCollection : BaseEntityCollection<TaskEntityTag>
{
}

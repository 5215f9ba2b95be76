/*
 * An account's workflow definition; stages and transitions point to it by id.
 */
namespace TorroZo.Common.Workflows;

public class WorkflowDefinition : BaseEntity
{
    public long AccountId { get; set; }
}

public class WorkflowDefinitionCollection : BaseEntityCollection<WorkflowDefinition>
{
}

/*
 * A named stage of a workflow definition; tasks link to it through WorkflowStageId.
 */
namespace TorroZo.Common.Workflows;

public class WorkflowDefinitionStage : BaseEntity
{
    public long WorkflowDefinitionId { get; set; }
    public string Name { get; set; }
}

public class WorkflowDefinitionStageCollection : BaseEntityCollection<WorkflowDefinitionStage>
{
}

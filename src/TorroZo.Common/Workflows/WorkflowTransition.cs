namespace TorroZo.Common.Workflows;

// A transition between two stages of a workflow definition (table WorkflowDefinitionTransitions, read through
// vw_WorkflowDefinitionTransitions, which adds the status of both stages).
public class WorkflowTransition : BaseEntity
{
    public long AccountId { get; set; }
    public long WorkflowDefinitionId { get; set; }
    public long TransitFromStageId { get; set; }
    public long TransitToStageId { get; set; }
    public EntityStatus? FromStageStatus { get; set; }
    public EntityStatus ToStageStatus { get; set; }
    public WorkflowExecutionTriggerType ToStageExecutionTriggerType { get; set; }
    public string TargetSystemEntityFullClassName { get; set; }
    public long TargetCustomEntityId { get; set; }
    public long? SiteId { get; set; }
    public long? SalesChannelId { get; set; }
}

public class WorkflowTransitionCollection : BaseEntityCollection<WorkflowTransition>
{
}

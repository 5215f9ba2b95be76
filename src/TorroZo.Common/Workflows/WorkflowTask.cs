namespace TorroZo.Common.Workflows;

// A task of a workflow definition's stage (table WorkflowDefinitionTasks).
public class WorkflowTask : BaseEntity
{
    public long WorkflowStageId { get; set; }
    public WorkflowTaskType TaskType { get; set; }
}

public class WorkflowTaskCollection : BaseEntityCollection<WorkflowTask>
{
}

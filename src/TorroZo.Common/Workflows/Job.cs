/*
 * An account's job in a workflow: its numeric type, definition, current stage, the workflow and
 * task that attempted it, and a system or custom entity record.
 */
namespace TorroZo.Common.Workflows;

public class Job : BaseEntity
{
    public long AccountId { get; set; }
    public int JobType { get; set; }
    public long WorkflowDefinitionId { get; set; }
    public long CurrentWorkflowStageId { get; set; }
    public long AttemptedByWorkflowId { get; set; }
    public long AttemptedByWorkflowTaskId { get; set; }
    public long SystemEntityRecordId { get; set; }
    public long CustomEntityRecordId { get; set; }
}

public class JobCollection : BaseEntityCollection<Job>
{
}

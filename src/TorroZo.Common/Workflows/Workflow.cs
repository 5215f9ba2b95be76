/*
 * An account's running workflow with its definition and current stage.
 */
namespace TorroZo.Common.Workflows;

public class Workflow : BaseEntity
{
    public long AccountId { get; set; }
    public long WorkflowDefinitionId { get; set; }
    public long CurrentStageId { get; set; }
}

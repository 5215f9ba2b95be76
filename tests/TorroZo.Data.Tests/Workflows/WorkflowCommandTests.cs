/*
 * Checks workflow creation, reading back by id and moving a workflow to another stage through
 * update. The refusal test shows that creation needs an account and that update needs a stage.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Workflows;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class WorkflowCommandTests
{
    [Fact]
    public async Task Workflows_are_created_read_back_and_moved_to_another_stage()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await WorkflowCommand.CreateNewWorkflowAsync(new Workflow
            { AccountId = account, WorkflowDefinitionId = 3, CurrentStageId = 5, Status = EntityStatus.Active });
        // No status is set here, so only the definition and stage are checked for this workflow
        // afterwards.
        var second = await WorkflowCommand.CreateNewWorkflowAsync(new Workflow
            { AccountId = account, WorkflowDefinitionId = 4, CurrentStageId = 5 });

        // The update returns the saved workflow, and a fresh read confirms stage 6 while first
        // keeps all of its original values.
        second.CurrentStageId = 6;
        Assert.Equal(6, (await WorkflowCommand.UpdateWorkflowAsync(second)).CurrentStageId);
        var (one, two) = (await WorkflowCommand.GetWorkflowAsync(first.Id), await WorkflowCommand.GetWorkflowAsync(second.Id));
        Assert.Equal((account, 3L, 5L, EntityStatus.Active), (one.AccountId, one.WorkflowDefinitionId, one.CurrentStageId, one.Status));
        Assert.Equal((4L, 6L), (two.WorkflowDefinitionId, two.CurrentStageId));
    }

    [Fact]
    public async Task A_workflow_without_account_or_stage_is_refused()
    {
        // Creation without an account and an update without a stage both return null.
        Assert.Null(await WorkflowCommand.CreateNewWorkflowAsync(new Workflow { WorkflowDefinitionId = 3 }));
        Assert.Null(await WorkflowCommand.UpdateWorkflowAsync(new Workflow { Id = 1, AccountId = 1 }));
    }
}

/*
 * Checks workflow stages of one definition: creation, listing, renaming and deletion. A random
 * definition id keeps listings to this test's stages. The refusal test shows that a stage needs a
 * non-empty name.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Workflows;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class WorkflowDefinitionStageCommandTests
{
    [Fact]
    public async Task Stages_are_created_listed_renamed_and_deleted()
    {
        var definition = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await WorkflowDefinitionStageCommand.CreateWorkflowStageAsync(
            new WorkflowDefinitionStage { WorkflowDefinitionId = definition, Name = "New" });
        var second = await WorkflowDefinitionStageCommand.CreateWorkflowStageAsync(
            new WorkflowDefinitionStage { WorkflowDefinitionId = definition, Name = "Done" });
        var listed = await WorkflowDefinitionStageCommand.GetWorkflowStagesAsync(definition);
        Assert.Equal([first.Id, second.Id], listed.Select(s => s.Id).Order());

        second.Name = "Closed";
        Assert.Equal("Closed", (await WorkflowDefinitionStageCommand.UpdateWorkflowStageAsync(second)).Name);
        // The deleted stage drops out of the listing. The remaining one is Active although no
        // status was set at creation.
        Assert.True(await WorkflowDefinitionStageCommand.DeleteWorkflowStageAsync(first.Id));
        var left = Assert.Single(await WorkflowDefinitionStageCommand.GetWorkflowStagesAsync(definition));
        Assert.Equal((second.Id, "Closed", EntityStatus.Active), (left.Id, left.Name, left.Status));
    }

    [Fact]
    public async Task A_stage_without_name_is_refused()
    {
        // An empty name makes creation return null.
        Assert.Null(await WorkflowDefinitionStageCommand.CreateWorkflowStageAsync(
            new WorkflowDefinitionStage { WorkflowDefinitionId = 1, Name = "" }));
    }
}

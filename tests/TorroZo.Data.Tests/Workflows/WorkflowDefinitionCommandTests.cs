/*
 * Checks workflow definitions: creation, paged listing newest first, disabling through update, and
 * deletion. Deletion marks a definition as deleted rather than removing it, so it can still be
 * read by id. Each test uses a random account.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Workflows;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class WorkflowDefinitionCommandTests
{
    [Fact]
    public async Task Definitions_are_created_paged_newest_first_disabled_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await WorkflowDefinitionCommand.CreateDefinitionAsync(
            new WorkflowDefinition { AccountId = account, Status = EntityStatus.Active });
        var second = await WorkflowDefinitionCommand.CreateDefinitionAsync(
            new WorkflowDefinition { AccountId = account, Status = EntityStatus.Active });

        // Newest first: second is listed before first.
        Assert.Equal([second.Id, first.Id], (await WorkflowDefinitionCommand.GetDefinitionsAsync(0, 10, account)).Select(d => d.Id));
        // Page index 1 with size 1 is the second item, first, while TotalRecordsCount still counts
        // both.
        var page = await WorkflowDefinitionCommand.GetDefinitionsAsync(1, 1, account);
        Assert.Equal([first.Id], page.Select(d => d.Id));
        Assert.Equal(2, page.TotalRecordsCount);

        first.Status = EntityStatus.Inactive;
        Assert.Equal(EntityStatus.Inactive, (await WorkflowDefinitionCommand.UpdateDefinitionAsync(first)).Status);
        // Deleting does not remove the row: reading it back by id shows status Deleted.
        Assert.True(await WorkflowDefinitionCommand.DeleteWorkflowDefinitionAsync(second.Id));
        Assert.Equal(EntityStatus.Deleted, (await WorkflowDefinitionCommand.GetDefinitionAsync(second.Id)).Status);
        // Filtering by Inactive returns only the disabled definition, not the deleted one.
        var inactive = await WorkflowDefinitionCommand.GetDefinitionsAsync(0, 10, account, EntityStatus.Inactive);
        Assert.Equal([first.Id], inactive.Select(d => d.Id));
    }

    [Fact]
    public async Task A_definition_without_account_or_with_an_id_is_refused()
    {
        // Refused when there is no account id, or when the definition already carries an id.
        Assert.Null(await WorkflowDefinitionCommand.CreateDefinitionAsync(new WorkflowDefinition()));
        Assert.Null(await WorkflowDefinitionCommand.CreateDefinitionAsync(new WorkflowDefinition { AccountId = 1, Id = 5 }));
    }
}

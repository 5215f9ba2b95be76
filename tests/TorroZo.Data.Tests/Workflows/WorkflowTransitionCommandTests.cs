/*
 * Checks workflow transitions: creation, listing by definition and stages, update and deletion. It
 * also checks the account-level lookup that filters by trigger, start stage and site. Each test
 * draws a random definition id, and the last also a random account. Stage 0 serves as the start
 * point for transitions out of no stage.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Workflows;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class WorkflowTransitionCommandTests
{
    /// <summary>
    /// Creates a transition and returns only its id. The trigger defaults to 10 and the site to
    /// none.
    /// </summary>
    private static async Task<long> Add(long account, long definition, long from, long to, int trigger = 10,
        long? site = null) => (await WorkflowTransitionCommand.CreateNewTransitionAsync(new WorkflowTransition
    {
        AccountId = account, WorkflowDefinitionId = definition, TransitFromStageId = from, TransitToStageId = to,
        ToStageExecutionTriggerType = (WorkflowExecutionTriggerType)trigger, SiteId = site
    })).Id;

    [Fact]
    public async Task Transitions_are_created_listed_by_stage_redirected_and_deleted()
    {
        var definition = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await Add(1, definition, 0, 5);
        var second = await Add(1, definition, 5, 6);
        // Passing null for both stage filters lists every transition of the definition.
        var all = await WorkflowTransitionCommand.GetTransitionsAsync(definition, fromStageId: null, toStageId: null);
        Assert.Equal([first, second], all.Select(t => t.Id).Order());
        // With both stages given, only the 5-to-6 transition matches.
        Assert.Equal([second], (await WorkflowTransitionCommand.GetTransitionsAsync(definition, 5, 6)).Select(t => t.Id));

        // The listed object itself is modified and saved, and the delete leaves only it, now going
        // from 5 to 7.
        var moved = all.Single(t => t.Id == second);
        moved.TransitToStageId = 7;
        Assert.Equal(7, (await WorkflowTransitionCommand.UpdateTransitionAsync(moved)).TransitToStageId);
        Assert.True(await WorkflowTransitionCommand.DeleteTransitionAsync(first));
        var left = await WorkflowTransitionCommand.GetTransitionsAsync(definition, fromStageId: null, toStageId: null);
        Assert.Equal([(second, 5L, 7L)], left.Select(t => (t.Id, t.TransitFromStageId, t.TransitToStageId)));
    }

    [Fact]
    public async Task Updating_a_cached_transition_returns_it_as_updated()
    {
        var definition = Random.Shared.NextInt64(1, long.MaxValue);
        await Add(1, definition, 5, 6);
        var cached = Assert.Single(await WorkflowTransitionCommand.GetTransitionsAsync(definition, 5, 6));
        // IndexItAsync is called on the read transition before the update. The update must still
        // return the new target stage.
        await cached.IndexItAsync();

        cached.TransitToStageId = 7;
        Assert.Equal(7, (await WorkflowTransitionCommand.UpdateTransitionAsync(cached)).TransitToStageId);
    }

    [Fact]
    public async Task A_transition_between_no_stages_is_refused()
    {
        // A transition with an account but neither stage is refused with null.
        Assert.Null(await WorkflowTransitionCommand.CreateNewTransitionAsync(new WorkflowTransition { AccountId = 1 }));
    }

    [Fact]
    public async Task An_account_finds_transitions_into_active_stages_by_trigger_the_site_s_own_first()
    {
        var (account, definition) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        // Creates real stages under the definition so that transitions point at existing stages.
        async Task<long> Stage() => (await WorkflowDefinitionStageCommand.CreateWorkflowStageAsync(
            new WorkflowDefinitionStage { WorkflowDefinitionId = definition, Name = "S" })).Id;
        var (a, b) = (await Stage(), await Stage());
        var entry = await Add(account, definition, 0, a);
        var both = await Add(account, definition, a, b, 30);
        var mine = await Add(account, definition, a, b, 20, site: 5);
        await Add(account, definition, a, b, 20, site: 6);

        // For site 5 the site's own transition comes first, then both, then entry. Site 6's
        // transition is left out.
        Assert.Equal([mine, both, entry], (await WorkflowTransitionCommand.GetTransitionsAsync(account, siteId: 5)).Select(t => t.Id));
        // Trigger 20 from stage a returns mine and both, where both was created with trigger 30.
        // entry, which starts at stage 0, is excluded.
        var triggered = await WorkflowTransitionCommand.GetTransitionsAsync(account, (WorkflowExecutionTriggerType)20, a, siteId: 5);
        Assert.Equal([mine, both], triggered.Select(t => t.Id));
        // Once stage b is deleted, transitions into b drop out, and only entry, into stage a,
        // remains.
        await WorkflowDefinitionStageCommand.DeleteWorkflowStageAsync(b);
        Assert.Equal([entry], (await WorkflowTransitionCommand.GetTransitionsAsync(account, siteId: 5)).Select(t => t.Id));
    }
}

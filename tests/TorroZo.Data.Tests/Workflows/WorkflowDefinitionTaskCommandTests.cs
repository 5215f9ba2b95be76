/*
 * Checks the task listing of a workflow stage: paging, total count, and filtering by task type or
 * status. Tasks are inserted straight into the database under a random stage id, so the listing
 * sees only them.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Workflows;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class WorkflowDefinitionTaskCommandTests
{
    [Fact]
    public async Task The_active_tasks_of_a_stage_are_paged_in_order_and_filtered_by_type_or_status()
    {
        var stage = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        // Inserts a task directly and returns its new id.
        Task<long> Add(int type, EntityStatus status) => db.WorkflowDefinitionTasks.Insert(new WorkflowTask
            { WorkflowStageId = stage, TaskType = (WorkflowTaskType)type, Status = status }).ExecuteInsertAsync();
        var first = await Add(1, EntityStatus.Active);
        var second = await Add(2, EntityStatus.Active);
        var off = await Add(1, EntityStatus.Inactive);

        // With no status given only active tasks are listed. Page 1 of size 1 is second, and the
        // total of 2 leaves out the inactive task.
        var page = await WorkflowDefinitionTaskCommand.GetDefinitionTasksAsync(1, 1, stage);
        Assert.Equal([second], page.Select(t => t.Id));
        Assert.Equal(2, page.TotalRecordsCount);
        // Page size 0 still returns the matching task here. The type filter keeps only the active
        // type-1 task.
        var ofType = await WorkflowDefinitionTaskCommand.GetDefinitionTasksAsync(0, 0, stage, taskType: (WorkflowTaskType)1);
        Assert.Equal([first], ofType.Select(t => t.Id));
        // The status is the fourth positional argument, and Inactive returns only off.
        var inactive = await WorkflowDefinitionTaskCommand.GetDefinitionTasksAsync(0, 0, stage, EntityStatus.Inactive);
        Assert.Equal([off], inactive.Select(t => t.Id));
    }

    [Fact]
    public async Task No_stage_has_no_tasks()
    {
        // Stage id 0 yields an empty listing.
        Assert.Empty(await WorkflowDefinitionTaskCommand.GetDefinitionTasksAsync(0, 10, 0));
    }
}

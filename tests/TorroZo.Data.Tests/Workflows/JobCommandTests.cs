/*
 * Checks job creation, listing by workflow definition, stage and record, stage moves through
 * update, and the two single-job lookups for a workflow. Jobs share a random definition id per
 * test, so listings see only that test's jobs. The last test sets up a type-90 job that is not
 * active beside an active one to show that only active jobs are returned.
 */
using TorroZo.Common.Workflows;
using TorroZo.Data.Jobs;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class JobCommandTests
{
    /// <summary>
    /// Each job gets its own random account. The definition, stage and system record come from the
    /// caller.
    /// </summary>
    private static Job NewJob(long definition, long stage, long record) => new()
    {
        AccountId = Random.Shared.NextInt64(1, long.MaxValue), Status = EntityStatus.Active,
        WorkflowDefinitionId = definition, CurrentWorkflowStageId = stage, SystemEntityRecordId = record
    };

    [Fact]
    public async Task Jobs_are_created_listed_by_stage_and_record_and_moved_to_another_stage()
    {
        var definition = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await JobCommand.CreateNewJobAsync(NewJob(definition, 5, 7));
        var second = await JobCommand.CreateNewJobAsync(NewJob(definition, 5, 7));
        // Same definition and stage but record 8, so it must not appear in the record-7 listing.
        await JobCommand.CreateNewJobAsync(NewJob(definition, 5, 8));

        var atStage = await JobCommand.GetJobsAsync(definition, 5, systemEntityRecordId: 7);
        Assert.Equal([first.Id, second.Id], atStage.Select(j => j.Id).Order());
        // The created job echoes back the record id it was given.
        Assert.Equal(7, first.SystemEntityRecordId);

        // Moving a job is done by changing its stage and saving it. Afterwards it must leave the
        // stage-5 listing and appear under stage 6. Record 7 is passed positionally in both
        // listings.
        second.CurrentWorkflowStageId = 6;
        var moved = await JobCommand.UpdateJobAsync(second);
        Assert.Equal(6, moved.CurrentWorkflowStageId);
        Assert.Equal([first.Id], (await JobCommand.GetJobsAsync(definition, 5, 7)).Select(j => j.Id));
        Assert.Equal([second.Id], (await JobCommand.GetJobsAsync(definition, 6, 7)).Select(j => j.Id));
    }

    [Fact]
    public async Task A_job_without_account_or_a_listing_without_record_gets_nothing()
    {
        // A job with no account id is refused with null.
        Assert.Null(await JobCommand.CreateNewJobAsync(new Job { Status = EntityStatus.Active }));
        // A listing with neither a system nor a custom record id returns an empty result.
        Assert.Empty(await JobCommand.GetJobsAsync(1, 1));
    }

    [Fact]
    public async Task Only_active_jobs_count_and_the_scheduler_job_is_the_one_of_type_90()
    {
        var definition = Random.Shared.NextInt64(1, long.MaxValue);
        var workflow = Random.Shared.NextInt64(1, long.MaxValue);
        // Builds stage-5 jobs with no system record. The caller sets job type, workflow task and
        // status, plus an optional custom record, and all share one random workflow.
        Job Attempt(int type, long task, EntityStatus status, long customRecord = 0)
        {
            var job = NewJob(definition, 5, 0);
            (job.JobType, job.AttemptedByWorkflowId, job.AttemptedByWorkflowTaskId) = (type, workflow, task);
            (job.Status, job.CustomEntityRecordId) = (status, customRecord);
            return job;
        }

        // An inactive type-90 job with task 2 and custom record 3. It must not be returned by any
        // of the three lookups below.
        await JobCommand.CreateNewJobAsync(Attempt(90, 2, EntityStatus.Inactive, 3));
        var scheduler = await JobCommand.CreateNewJobAsync(Attempt(90, 0, EntityStatus.Active));
        var task = await JobCommand.CreateNewJobAsync(Attempt(1, 2, EntityStatus.Active, 3));

        // Only the active type-90 job with task 0 counts as the workflow's scheduler job.
        Assert.Equal(scheduler.Id, (await JobCommand.GetWorkflowSchedulerJobAsync(workflow)).Id);
        Assert.Equal(task.Id, (await JobCommand.GetWorkflowTaskJobAsync(2, workflow)).Id);
        // The custom-record filter returns the active task job only, not the inactive job that
        // shares record 3.
        Assert.Equal([task.Id], (await JobCommand.GetJobsAsync(definition, 5, customEntityId: 3)).Select(j => j.Id));
    }
}

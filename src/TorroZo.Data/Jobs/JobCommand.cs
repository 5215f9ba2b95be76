/*
 * Creates, looks up, lists and updates workflow jobs, with each method opening its own DbCentre.
 * Inserts and updates run inside a transaction. They commit only when a positive id comes back or
 * at least one row changes, and then reload the job through GetJobAsync. Any other outcome,
 * including invalid input, returns null. Lookups return null or an empty collection for
 * non-positive ids before querying.
 */
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Jobs;

public class JobCommand
{
    /// <summary>
    /// A job needs a positive AccountId to be inserted.
    /// </summary>
    public static async Task<Job> CreateNewJobAsync(Job job)
    {
        //validate job
        if (job?.AccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    var newId = await db.Jobs.Insert(job).ExecuteInsertAsync();
                    if (newId > 0)
                    {
                        transaction.Commit();
                        return await GetJobAsync(newId);
                    }
                }
            }
        }

        return null;
    }

    public static async Task<Job> GetJobAsync(long jobId)
    {
        if (jobId <= 0)
            return null;

        using (var db = new DbCentre())
        {
            return await db.Jobs.Query("Id = @jobId").Params(new { jobId })
                .FetchAsync<Job>();
        }
    }

    /// <summary>
    /// Returns the job for the workflow whose jobType is 90 and status is 10. A non-positive
    /// workflowId returns null.
    /// </summary>
    public static async Task<Job> GetWorkflowSchedulerJobAsync(long workflowId)
    {
        if (workflowId <= 0)
            return null;

        using (var db = new DbCentre())
        {
            return await db.Jobs.Query("AttemptedByWorkflowId = @workflowId and jobType = 90 and status = 10")
                .Params(new { workflowId })
                .FetchAsync<Job>();
        }
    }

    /// <summary>
    /// Both the task id and the workflow id must be positive, and only a job with status 10
    /// matches.
    /// </summary>
    public static async Task<Job> GetWorkflowTaskJobAsync(long taskId, long workflowId)
    {
        if (taskId <= 0 || workflowId <= 0)
            return null;

        using (var db = new DbCentre())
        {
            return await db.Jobs
                .Query("AttemptedByWorkflowTaskId = @taskId and AttemptedByWorkflowId = @workflowId and status = 10")
                .Params(new { workflowId, taskId })
                .FetchAsync<Job>();
        }
    }

    /// <summary>
    /// Definition and stage ids are mandatory, and at least one record id must be positive. Each
    /// positive record id adds its own filter. Example: systemEntityRecordId = 5 with
    /// customEntityId = 0 adds only the SystemEntityRecordId clause.
    /// </summary>
    public static async Task<JobCollection> GetJobsAsync(long workflowDefinitionId, long workflowStageId,
        long systemEntityRecordId = 0, long customEntityId = 0)
    {
        if (workflowDefinitionId <= 0 || workflowStageId <= 0
            || (systemEntityRecordId <= 0 && customEntityId <= 0))
            return new JobCollection();

        using (var db = new DbCentre())
        {
            var sqlCondition =
                "WorkflowDefinitionId = @workflowDefinitionId and CurrentWorkflowStageId = @workflowStageId and status=10";
            if (systemEntityRecordId > 0)
                sqlCondition += " and SystemEntityRecordId = @systemEntityRecordId";
            if (customEntityId > 0)
                sqlCondition += " and CustomEntityRecordId = @customEntityId";

            // All four values are always passed as parameters, even those the condition does not
            // reference.
            return await db.Jobs.Query(sqlCondition)
                .Params(new { workflowDefinitionId, workflowStageId, systemEntityRecordId, customEntityId })
                .FetchAsync<Job, JobCollection>();
        }
    }

    /// <summary>
    /// Requires a positive Id and AccountId, and matches the row by Id.
    /// </summary>
    public static async Task<Job> UpdateJobAsync(Job job)
    {
        //validate job
        if (job?.Id > 0 && job.AccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    if (await db.Jobs.Update(job, "Id = @Id").ExecuteAsync() > 0)
                    {
                        transaction.Commit();
                        return await GetJobAsync(job.Id);
                    }
                }
            }
        }

        return null;
    }
}

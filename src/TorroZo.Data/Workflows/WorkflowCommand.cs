/*
 * Creates, reads and updates Workflow rows, and pairs each database write with a queued Workflow
 * job for the affected id. GetWorkflowAsync tries PlatformIndex first unless skipCache is set, and
 * queues a job when it has to fall back to the database. The writers commit, queue their own job,
 * then re-read with skipCache true, which gets the database row without queuing a second job.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Workflows;
using TorroZo.Restme;
using TorroZo.Restme.Dapper;

using static System.String;

namespace TorroZo.Data.Workflows
{
    public static class WorkflowCommand
    {
        /// <summary>
        /// Inserts a workflow that has a positive AccountId and WorkflowDefinitionId. Any exception
        /// is logged and swallowed, so null covers invalid input, a failed insert and errors alike.
        /// </summary>
        public static async Task<Workflow> CreateNewWorkflowAsync(Workflow newWorkflow)
        {
            if (newWorkflow?.AccountId > 0 && newWorkflow.WorkflowDefinitionId > 0)
            {
                try
                {
                    using var db = new DbCentre();

                    using var transaction = await db.GetDbTransactionAsync();
                    var resultId = await db.Workflows.Insert(newWorkflow).ExecuteInsertAsync();
                    if (resultId > 0)
                    {
                        transaction.Commit();
                        OeCore.Instance.QueueJob<Workflow>(
                            refId: resultId);
                        return await GetWorkflowAsync(resultId, true);
                    }
                }
                catch (Exception ex)
                {
                    OeCore.LogError(ex.Message);
                }
            }

            return null;
        }

        public static async Task<Workflow> GetWorkflowAsync(long workflowId, bool skipCache = false)
        {
            if (workflowId <= 0)
            {
                return null;
            }

            Workflow result = null;
            if (!skipCache)
            {
                result = await PlatformIndex.GetFromIndexAsync<Workflow>(workflowId);
                // An index entry is used only when its Id matches the requested id; otherwise the
                // database is queried.
                if (result is not null && result.Id == workflowId)
                {
                    return result;
                }
            }

            using var db = new DbCentre();
            result = await db.Workflows.Query("Id = @workflowId")
                .Params(new { workflowId })
                .FetchAsync<Workflow>();

            if (result is not null && result.Id == workflowId && !skipCache)
            {
                OeCore.Instance.QueueJob<Workflow>(refId: workflowId);
            }

            return result;
        }

        public static async Task<Workflow> UpdateWorkflowAsync(Workflow workflow)
        {
            // Unlike creation, this path has no catch, so database exceptions reach the caller.
            // Zero affected rows returns null without committing.
            if (workflow is null || workflow.AccountId <= 0 || workflow.CurrentStageId <= 0
                || workflow.Id <= 0) return null;

            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var affectedRows = await db.Workflows.Update(workflow, " Id = @Id").ExecuteAsync();
            if (affectedRows <= 0)
            {
                return null;
            }

            transaction.Commit();
            OeCore.Instance.QueueJob<Workflow>(
                refId: workflow.Id);
            return await GetWorkflowAsync(workflow.Id, true);
        }
    }
}

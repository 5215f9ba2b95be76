/*
 * Manages workflow stages, each tied to a workflow definition by WorkflowDefinitionId. Reads go to
 * the search index unless skipCache is set, and fall back to SQL. Writes run in a transaction,
 * commit, queue an index-update job for the stage id, then re-read from the database. Only stages
 * with Active status are listed, and create and update both force that status.
 */
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Workflows;

public class WorkflowDefinitionStageCommand
{
	public static async Task<WorkflowDefinitionStageCollection> GetWorkflowStagesAsync(long workflowDefinitionId,
		bool skipCache = false)
	{
		var result = new WorkflowDefinitionStageCollection();

		if (workflowDefinitionId <= 0)
			return result;

		if (skipCache == false)
		{
			// Both terms are combined with AND, so only Active stages of the given definition
			// match. No paging is applied; up to 10000 documents come back in one call.
			Nest.QueryContainer esQuery = new Nest.QueryContainerDescriptor<WorkflowDefinitionStage>()
				.Term(stage => stage.Status, EntityStatus.Active);
			esQuery &= new Nest.QueryContainerDescriptor<WorkflowDefinitionStage>()
				.Term(stage => stage.WorkflowDefinitionId, workflowDefinitionId);
			var elasticResponse = await OeCore.Instance.Elastic.SearchAsync<WorkflowDefinitionStage>(q =>
				q.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(WorkflowDefinitionStage)))
					.Query(c => esQuery).Size(10000));
			// Unlike definition listing, a valid but empty index response is returned as is
			// without consulting SQL.
			if (elasticResponse.IsValid)
			{
				result.AddRange(elasticResponse.Documents);
				return result;
			}
		}

		using DbCentre db = new();

		return await db.WorkflowDefinitionStages
			.Query("Status = @Status and WorkflowDefinitionId = @WorkflowId")
			.Params(new { WorkflowId = workflowDefinitionId, Status = EntityStatus.Active })
			.FetchAsync<WorkflowDefinitionStage, WorkflowDefinitionStageCollection>();

	}

	public static async Task<WorkflowDefinitionStage> CreateWorkflowStageAsync(WorkflowDefinitionStage stage)
	{
		// Both a positive WorkflowDefinitionId and a non-empty Name are required. A null stage
		// fails the first test, so Name is never read on null.
		if (!(stage?.WorkflowDefinitionId > 0) || stage.Name.IsNotNullOrEmpty() == false)
			return null;

		// The caller's object is changed here, so it reports Active even when the insert later
		// fails.
		stage.Status = EntityStatus.Active;

		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		var res = await db.WorkflowDefinitionStages.Insert(stage).ExecuteInsertAsync();
		if (res <= 0)
			return null;
		transaction.Commit();
		OeCore.Instance.QueueJob<WorkflowDefinitionStage>(JobQueueType.UpdatePlatformIndex, res);
		// Reloading with skipCache avoids reading the index before the queued job has run.
		return await GetWorkflowStageAsync(res, true);
	}

	public static async Task<WorkflowDefinitionStage> GetWorkflowStageAsync(long id, bool skipCache = false)
	{
		if (id <= 0)
			return null;

		WorkflowDefinitionStage stage;
		if (!skipCache)
		{
			stage = await PlatformIndex.GetFromIndexAsync<WorkflowDefinitionStage>(id);
			// Any index document whose Id differs is ignored, and the database is read instead.
			if (stage != null && stage.Id == id)
				return stage;
		}

		using DbCentre db = new();
		stage = await db.WorkflowDefinitionStages.Query("Id = @Id").Params(new { Id = id }).FetchAsync();
		// Only cache-enabled reads that found the row in SQL queue a re-index.
		if (stage != null && stage.Id == id && skipCache is false)
			OeCore.Instance.QueueJob<WorkflowDefinitionStage>(JobQueueType.UpdatePlatformIndex, id);
		return stage;
	}

	public static async Task<WorkflowDefinitionStage> UpdateWorkflowStageAsync(WorkflowDefinitionStage stage)
	{
		if (!(stage?.Id > 0) || stage.WorkflowDefinitionId <= 0)
			return null;

		// Forcing Active means updating a stage previously marked Deleted also restores it to the
		// listing.
		stage.Status = EntityStatus.Active;

		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		var updateRes = await db.WorkflowDefinitionStages
			.Update(stage, "Id = @Id")
			.ExecuteAsync();
		if (updateRes <= 0)
			return null;

		transaction.Commit();

		OeCore.Instance.QueueJob<WorkflowDefinitionStage>(JobQueueType.UpdatePlatformIndex, stage.Id);

		return await GetWorkflowStageAsync(stage.Id, true);
	}

	public static async Task<bool> DeleteWorkflowStageAsync(long stageId)
	{
		if (stageId <= 0)
			return false;
		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		// This soft delete writes only the Status column. The row can still be fetched by id, but
		// GetWorkflowStagesAsync no longer lists it.
		var deleteQuery = db.WorkflowDefinitionStages.Update(
			new Dictionary<string, string> { { "Status", "Status" } },
			"Id = @StageId",
			new { StageId = stageId, Status = EntityStatus.Deleted });
		if (await deleteQuery.ExecuteAsync() <= 0)
			return false;
		transaction.Commit();

		OeCore.Instance.QueueJob<WorkflowDefinitionStage>(JobQueueType.UpdatePlatformIndex, stageId);
		return true;
	}
}

/*
 * Stores, reads, updates and soft-deletes workflow definitions through the database, and reads
 * them back from the search index when the caller allows it. Every successful write commits its
 * transaction first, then queues an index-update job for the affected id, and finally reloads the
 * row with skipCache set so the caller receives the database copy rather than a possibly stale
 * indexed one. Reads try the index first and fall back to SQL. A SQL hit found while caching is
 * allowed also queues a re-index.
 */
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Workflows;

public class WorkflowDefinitionCommand
{
	public static async Task<WorkflowDefinition> CreateDefinitionAsync(WorkflowDefinition newDef)
	{
		// A null definition is rejected because the lifted Id comparison (null != 0) is true. An
		// AccountId of 0, or any preset Id such as 5, also returns null, since the database must
		// assign the id.
		if (newDef?.AccountId <= 0 || newDef?.Id != 0)
			return null;

		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		// The insert result is treated as the new row's id, so 0 or less counts as a failed
		// insert.
		var res = await db.WorkflowDefinitions.Insert(newDef).ExecuteInsertAsync();
		if (res <= 0)
			return null;

		// Commit comes before queueing the index job and reloading, so both see the new row. The
		// early return above leaves the insert uncommitted.
		transaction.Commit();
		OeCore.Instance.QueueJob<WorkflowDefinition>(JobQueueType.UpdatePlatformIndex, res);
		return await GetDefinitionAsync(res, true);
	}

	public static async Task<WorkflowDefinition> GetDefinitionAsync(long definitionId, bool skipCache = false)
	{
		WorkflowDefinition definition = null;
		if (definitionId <= 0)
			return definition;

		if (!skipCache)
		{
			// The Id check guards against the index returning a document for a different id.
			definition = await PlatformIndex.GetFromIndexAsync<WorkflowDefinition>(definitionId);
			if (definition != null && definition.Id == definitionId)
				return definition;
		}

		using DbCentre db = new();
		definition = await db.WorkflowDefinitions.Query("Id = @Id").Params(new { Id = definitionId }).FetchAsync();
		// Queuing here is how a cache miss gets repaired. It is skipped when skipCache is set,
		// because the write paths have already queued the same job.
		if (definition != null && definition.Id == definitionId && skipCache is false)
			OeCore.Instance.QueueJob<WorkflowDefinition>(JobQueueType.UpdatePlatformIndex, definitionId);

		return definition;
	}


	public static async Task<WorkflowDefinitionCollection> GetDefinitionsAsync(
		int pageIndex,
		int pageSize, long accountId,
		EntityStatus? status = null,
		bool skipCache = false
		)
	{
		var result = new WorkflowDefinitionCollection();

		if (accountId <= 0)
			return result;

		if (skipCache == false)
		{
			// Both the count and the search use this filter: an exact term match on AccountId,
			// narrowed by Status when one is given.
			Nest.QueryContainer esQuery = new Nest.QueryContainerDescriptor<WorkflowDefinition>()
				.Term(w => w.AccountId, accountId);
			if (status != null)
				esQuery &= new Nest.QueryContainerDescriptor<WorkflowDefinition>().Term(m => m.Status, status);

			var elasticCountResponse = await OeCore.Instance.Elastic.CountAsync<WorkflowDefinition>
				(q => q.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(WorkflowDefinition)))
					.Query(qd => esQuery));
			// An invalid response or a count of zero falls through to SQL, so an index with no
			// documents for the account never hides database rows.
			if (elasticCountResponse.IsValid && elasticCountResponse.Count > 0)
			{
				result.TotalRecordsCount = elasticCountResponse.Count;
				// Offset is pageIndex * pageSize, so page 2 of size 20 starts at document 40.
				var elasticResponse = await OeCore.Instance.Elastic.SearchAsync<WorkflowDefinition>(c =>
					c.Query(q => esQuery).From(pageIndex * pageSize).Size(pageSize));

				if (elasticResponse.IsValid)
				{
					// If the search fails after a good count, the result still returns with
					// TotalRecordsCount set but no items.
					result.AddRange(elasticResponse.Documents);
				}

				return result;
			}
		}

		using DbCentre db = new();
		string? sqlQuery = $@" AccountId = @AccountId";
		if (status != null)
			sqlQuery += " and Status = @Status";
		// Status is always passed as a parameter but only used when the clause was appended.
		// Results are ordered newest id first.
		result = await db.WorkflowDefinitions.Query(sqlQuery)
			.Params(new { AccountId = accountId, Status = status })
			.Paginated(pageIndex, pageSize, "Id desc")
			.FetchAsync<WorkflowDefinition, WorkflowDefinitionCollection>();

		return result;
	}

	public static async Task<bool> DeleteWorkflowDefinitionAsync(long definitionId)
	{
		if (definitionId <= 0)
			return false;

		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		// This is a soft delete: the row stays and its Status becomes Deleted.
		var deleteQuery = db.WorkflowDefinitions.Update(
			new Dictionary<string, string> { { "Status", "Status" }, { "Id", "Id" } },
			"Id = @Id",
			new { Id = definitionId, Status = EntityStatus.Deleted });
		if (await deleteQuery.ExecuteAsync() <= 0)
			return false;

		transaction.Commit();

		OeCore.Instance.QueueJob<WorkflowDefinition>(JobQueueType.UpdatePlatformIndex, definitionId);

		return true;
	}

	public static async Task<WorkflowDefinition> UpdateDefinitionAsync(WorkflowDefinition updateDef)
	{
		// The null-conditional check rejects both null and non-positive ids, so reading AccountId
		// afterwards cannot throw.
		if (!(updateDef?.Id > 0) || updateDef.AccountId <= 0)
			return null;

		using DbCentre db = new();
		using var transaction = await db.GetDbTransactionAsync();
		var updateRes = await db.WorkflowDefinitions.Update(updateDef, "Id = @Id").ExecuteAsync();
		if (updateRes <= 0)
		{
			return null;
		}

		transaction.Commit();
		OeCore.Instance.QueueJob<WorkflowDefinition>(JobQueueType.UpdatePlatformIndex, updateDef.Id);
		return await GetDefinitionAsync(updateDef.Id, true);
	}
}

/*
 * Lists the tasks of one workflow stage, paged and optionally filtered by status and task type.
 * The search index is tried first: a count query sets the total, and the page is fetched only when
 * the count is positive. A failed count or a zero count falls back to a paged SQL query with the
 * same filters.
 */
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Workflows;

public class WorkflowDefinitionTaskCommand
{
	public static async Task<WorkflowTaskCollection> GetDefinitionTasksAsync(
		int pageIndex,
		int pageSize, long stageId,
		EntityStatus? entityStatus = null,
		WorkflowTaskType? taskType = null,
		bool skipCache = false)
	{
		var result = new WorkflowTaskCollection();

		if (stageId <= 0)
			return result;

		if (skipCache == false)
		{
			Nest.SearchDescriptor<WorkflowTask> esQuery = new();
			var query = new Nest.QueryContainerDescriptor<WorkflowTask>()
				.Term(task => task.WorkflowStageId, stageId);
			// With no status given, the index query defaults to Active.
			query &= new Nest.QueryContainerDescriptor<WorkflowTask>()
				.Term(task => task.Status, entityStatus ?? EntityStatus.Active);
			if (taskType != null)
				query &= new Nest.QueryContainerDescriptor<WorkflowTask>()
					.Term(task => task.TaskType, taskType);
			// Paging is applied only for a non-negative page index and a positive size. Otherwise
			// the search uses the client's default result size.
			if (pageIndex >= 0 && pageSize > 0)
				esQuery = esQuery.From(pageIndex * pageSize).Size(pageSize);
			esQuery = esQuery.Query(q => query);
			var elasticCountResponse = await OeCore.Instance.Elastic.CountAsync<WorkflowTask>
				(q => q.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(WorkflowTask)))
					.Query(c => query));
			if (elasticCountResponse.IsValid)
			{
				// The total is set even when it is zero, and the SQL fallback then replaces the
				// whole result.
				result.TotalRecordsCount = elasticCountResponse.Count;
				if (elasticCountResponse.Count > 0)
				{
					var elasticResponse = await OeCore.Instance.Elastic.SearchAsync<WorkflowTask>(esQuery);
					if (elasticResponse.IsValid)
					{
						result.AddRange(elasticResponse.Documents);
					}

					// Returned even when the search itself failed, leaving a total with no items.
					return result;
				}
			}
		}

		using DbCentre db = new();
		// The anonymous parameter object below supplies stageId, entityStatus and taskType by
		// name. A null status uses the fixed value written into the SQL instead of a parameter.
		string querySql = "workflowStageId = @stageId";
		if(entityStatus is not null)
			querySql += " and status = @entityStatus";
		else
			querySql += " and status = 10";
		
		if(taskType is not null)
			querySql += " and taskType = @taskType";
		
		// SQL results are ordered by ascending id, whereas the index results have no explicit
		// sort.
		return await db.WorkflowDefinitionTasks.Query(querySql, "id asc")
			.Params(new {stageId, entityStatus, taskType})
			.Paginated(pageIndex, pageSize)
			.FetchAsync<WorkflowTask, WorkflowTaskCollection>();
	}
}

/*
 * Reads, creates, updates and deletes workflow transitions, answering queries from the search
 * index when it can and falling back to the database otherwise. Each query builds one term filter
 * for the index and a matching SQL WHERE clause for the database, and the database is used when
 * skipCache is set or the index response is invalid. Each write runs in a database transaction,
 * commits, queues an index update job for the affected id and then, except for delete, re-reads
 * the row straight from the database.
 */
using System;
using System.Threading.Tasks;
using Nest;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Workflows
{
    public class WorkflowTransitionCommand
    {
        /// <summary>
        /// Returns an empty collection for a non-positive definitionId, never null; filters on from
        /// and to stage only when those ids have values.
        /// </summary>
        public static async Task<WorkflowTransitionCollection> GetTransitionsAsync(long definitionId,
            long? fromStageId, long? toStageId, bool skipCache = false)
        {
            var result = new WorkflowTransitionCollection();
            if (definitionId <= 0) 
                return result;

            if (!skipCache)
            {
                var index = new SearchDescriptor<WorkflowTransition>()
                    .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(WorkflowTransition)));
                QueryContainerDescriptor<WorkflowTransition> queryContainer = new QueryContainerDescriptor<WorkflowTransition>();
                // Each optional term is ANDed onto the definition-id term, so passing both stage
                // ids narrows to transitions between exactly those two stages.
                var query = queryContainer.Term(e => e.WorkflowDefinitionId, definitionId);
                if (fromStageId.HasValue)
                {
                    query &= queryContainer
                        .Term( d => d.TransitFromStageId, fromStageId);
                }
                if (toStageId.HasValue)
                {
                    query &= queryContainer
                        .Term(d => d.TransitToStageId, toStageId);
                }
                // The index search is capped at 10000 hits, so any matches past that are not
                // returned from the index path.
                index = index.Query(q => query).Size(10000);
                var response = await OeCore.Instance.Elastic
                    .SearchAsync<WorkflowTransition>(index);
                // An invalid response falls through to the database query below, so index trouble
                // costs a slower read instead of an empty result.
                if (response.IsValid)
                {
                    result.AddRange(response.Documents);
                    return result;
                }
            }
            using var db = new DbCentre();
            var where = "workflowDefinitionId = @DefinitionId";
            if (fromStageId.HasValue)
            {
                where += " and TransitFromStageId = @FromStageId";
            }
            if (toStageId.HasValue)
            {
                where += " and TransitToStageId = @ToStageId";
            }
            
            // All three parameters are always bound, but only those named in the WHERE clause are
            // used, so null stage ids stay harmless.
            return await db.WorkflowDefinitionTransitions
                .Query<WorkflowTransition>(where)
                .Params(new {DefinitionId = definitionId, FromStageId=fromStageId,ToStageId=toStageId})
                .FetchAsync<WorkflowTransition,WorkflowTransitionCollection>();
        }
        /// <summary>
        /// Finds active transitions for an account, narrowed by any filters given; zero, null or
        /// empty filter values are skipped, and a non-positive accountId yields an empty
        /// collection.
        /// </summary>
        public static async Task<WorkflowTransitionCollection> GetTransitionsAsync(
            long accountId,
            WorkflowExecutionTriggerType? toStageExecutionTriggerType = null,
            long? transitFromStageId = null,
            string entityFullClassName = null,
            long customEntityId = 0,
            long siteId = 0,
            long salesChannelId = 0,
            bool skipCache = false
            )
        {
            var list = new WorkflowTransitionCollection();
            if (accountId <= 0) 
                return list;
            if (!skipCache)
            {
                var index = new SearchDescriptor<WorkflowTransition>()
                    .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(WorkflowTransition)));
                QueryContainerDescriptor<WorkflowTransition> queryContainer = new QueryContainerDescriptor<WorkflowTransition>();
                var query = queryContainer.Term(e => e.AccountId, accountId);
                // A transition passes if its from-stage is Active or has no from-stage status at
                // all, while its to-stage must be Active.
                query = query && (queryContainer.Term(d => d.FromStageStatus, EntityStatus.Active)
                    || !queryContainer.Exists(e => e.Field(d => d.FromStageStatus)));
                query = query && queryContainer.Term(d => d.ToStageStatus, EntityStatus.Active);
                if (toStageExecutionTriggerType.HasValue)
                {
                    // The right-hand side is evaluated whole before the AND, so this matches the
                    // requested trigger type or Both, not Both on its own.
                    query &= queryContainer
                        .Term(d => d.ToStageExecutionTriggerType, 
                            toStageExecutionTriggerType)
                        || queryContainer
                        .Term(d => d.ToStageExecutionTriggerType, WorkflowExecutionTriggerType.Both);
                }
                if (transitFromStageId is > 0)
                {
                    query = query && queryContainer
                        .Term(d => d.TransitFromStageId, transitFromStageId);
                }
                if (entityFullClassName.IsNotNullOrEmpty())
                {
                    query = query && queryContainer
                        .Term(d => d.TargetSystemEntityFullClassName, entityFullClassName);
                }
                if (customEntityId > 0)
                {
                    query = query && queryContainer
                        .Term(d => d.TargetCustomEntityId, customEntityId);
                }
                if (siteId > 0)
                {
                    // Site and sales channel filters also keep transitions with no value in that
                    // field, so account-wide transitions still match a specific site or channel.
                    query = query && (queryContainer
                        .Term(d => d.SiteId, siteId)
                        || !queryContainer.Exists(e => e.Field(d => d.SiteId)));
                }
                if (salesChannelId > 0)
                {
                    query = query && (queryContainer
                        .Term(d => d.SalesChannelId, salesChannelId)
                        || !queryContainer.Exists(e => e.Field(d => d.SalesChannelId)));
                }
                index = index.Query(q => query).Size(10000);
                var response = await OeCore.Instance.Elastic
                    .SearchAsync<WorkflowTransition>(index);
                if (response.IsValid)
                {
                    list.AddRange(response.Documents);
                    return list;
                }
            }
            using var db = new DbCentre();
            // ISNULL lets rows with a null fromStageStatus pass the status check, the same way the
            // index query keeps documents lacking that field.
            var where = " accountId = @accountId and ISNULL(fromStageStatus,10) = 10 and toStageStatus = 10";
            if (toStageExecutionTriggerType.HasValue)
            {
                where += " and ToStageExecutionTriggerType in (@toStageExecutionTriggerType, 30 )";
            }
            if (transitFromStageId is > 0)
            {
                where += " and transitFromStageId = @transitFromStageId";
            }
            if (entityFullClassName.IsNotNullOrEmpty())
            {
                where += " and targetSystemEntityFullClassName = @entityFullClassName";
            }
            if (customEntityId > 0)
            {
                where += " and targetCustomEntityId = @customEntityId";
            }
            // ISNULL(siteId,@siteId) turns a null siteId into the requested one, so unscoped rows
            // pass; e.g. siteId 5 keeps rows with siteId 5 or null.
            if (siteId > 0)
            {
                where += " and ISNULL(siteId,@siteId) = @siteId";
            }
            if (salesChannelId > 0)
            {
                where += " and ISNULL(salesChannelId,@salesChannelId) = @salesChannelId";
            }
            try
            {
                // The ordering scores one point each for an exact site and an exact channel match:
                // with site 5 and channel 7, a row (5,7) scores 2, (5,null) scores 1, (null,null)
                // scores 0, and ties go to the highest Id first.
                return await db.WorkflowDefinitionTransitions
                    .Query<WorkflowTransition>(where, "IIF(siteId = @siteId,1,0)+IIF(salesChannelId = @salesChannelId,1,0) desc, Id desc")
                    .Params(
                        new {
                            accountId,
                            toStageExecutionTriggerType,
                            transitFromStageId,
                            entityFullClassName,
                            customEntityId,
                            siteId,
                            salesChannelId,
                        })
                    .FetchAsync<WorkflowTransition, WorkflowTransitionCollection>();
            }
            catch (Exception e)
            {
                // Only this database path catches errors; it logs and returns null, so callers
                // receive null rather than an empty collection on failure.
                OeCore.LogError(e.Message, e);
            }
            return null;
        }

        
        /// <summary>
        /// Returns null when trans is null or neither stage id is positive; one positive stage id
        /// is enough, and the status is forced to Active before insert.
        /// </summary>
        public static async Task<WorkflowTransition> CreateNewTransitionAsync(WorkflowTransition trans)
        {
            if (!(trans?.TransitFromStageId > 0) && !(trans?.TransitToStageId > 0))
                return null;
            trans.Status = EntityStatus.Active;
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var newId = await db.WorkflowDefinitionTransitions
                .Insert(trans)
                .ExecuteInsertAsync();
            // Returning here skips Commit, so the transaction is disposed without committing.
            if (newId <= 0) 
                return null;
            transaction.Commit();
            OeCore.Instance.QueueJob<WorkflowTransition>(JobQueueType.ElasticIndexUpdate,newId);
            // The re-read uses skipCache because the index update was only queued and may not have
            // run yet.
            return await GetTransitionAsync(newId, true);
        }
        /// <summary>
        /// Checks that the indexed document's Id matches before trusting it, then reads the
        /// database; a database hit on the cached path also queues an index refresh.
        /// </summary>
        private static async Task<WorkflowTransition> GetTransitionAsync(long transitionId,
            bool skipCache = false)
        {
            WorkflowTransition trans = null;
            if (transitionId <= 0) 
                return null;
            if (!skipCache)
            {
                trans = await PlatformIndex.GetFromIndexAsync<WorkflowTransition>(transitionId);
                if (trans != null && trans.Id == transitionId)
                    return trans;
            }
            using var db = new DbCentre();
            trans = await db.WorkflowDefinitionTransitions
                .Query<WorkflowTransition>(" Id = @TransitionId")
                .Params(new {TransitionId=transitionId})
                .FetchAsync<WorkflowTransition>();
            // The skipCache check prevents a second index job when a write method has already
            // queued one for this id.
            if (trans != null && trans.Id == transitionId && !skipCache)
            {
                OeCore.Instance.QueueJob<WorkflowTransition>(JobQueueType.ElasticIndexUpdate,transitionId);
            }
            return trans;
        }

        public static async Task<WorkflowTransition> UpdateTransitionAsync(WorkflowTransition trans)
        {
            // Requires a positive Id and at least one positive stage id; && binds tighter than ||,
            // so the stage check reads as both non-positive.
            if (!(trans?.Id > 0) || trans.TransitFromStageId <= 0 && trans.TransitToStageId <= 0)
            {
                return null;
            }
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            // Zero affected rows means no row had this Id, and the method returns null without
            // committing.
            if (await db.WorkflowDefinitionTransitions
                    .Update(trans, "Id = @Id")
                    .ExecuteAsync() <= 0)
            {
                return null;
            }
            transaction.Commit();
            OeCore.Instance.QueueJob<WorkflowTransition>(JobQueueType.ElasticIndexUpdate,trans.Id);
            return await GetTransitionAsync(trans.Id, true);
        }

        /// <summary>
        /// Returns true only when at least one row was deleted and committed, then queues an index
        /// update for the removed id.
        /// </summary>
        public static async Task<bool> DeleteTransitionAsync(long transitionId)
        {
            if (transitionId <= 0)
                return false;
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            if (await db.WorkflowDefinitionTransitions
                    .Delete("Id = @TransitionId")
                    .Params(new { TransitionId = transitionId })
                    .ExecuteAsync() <= 0)
            {
                return false;
            }

            transaction.Commit();
            OeCore.Instance
                .QueueJob<WorkflowTransition>(JobQueueType.ElasticIndexUpdate,
                    transitionId);
            return true;
        }
    }
}

/*
 * Reads and maintains promotion criteria, backed by an account-wide list kept in PlatformIndex.
 * Calling GetPromotionCriteriaByAccountAsync with skipCache true rebuilds that list: it queries
 * the currently active criteria and re-indexes them in the background. Create, update and delete
 * call it after committing, so later cached reads see the change. GetPromotionCriteriaAsync
 * normally filters the cached list in memory, and queries the table directly only when the filter
 * asks to skip the cache.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Promotions;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Promotions;

public class PromotionCriterionCommand
{
    
    public static async Task<PromotionCriterionCollection> GetPromotionCriteriaAsync(PromotionCriterionFilter filter)
    {
        var retval = new PromotionCriterionCollection();
        using var db = new DbCentre();
        // Cached path: the account's whole list comes from the index, or is rebuilt from the
        // database when the index returns nothing, then is narrowed by each filter field that is
        // positive.
        if (filter.SkipCache == false)
        {
            if (filter.AccountId == 0)
                return retval;
            
             retval = await PlatformIndex.GetFromIndexAsync<PromotionCriterion, PromotionCriterionCollection>(
                PromotionCriterionCollection.GetAllCriteriaByAccountIndexId(filter.AccountId))
                ?? await GetPromotionCriteriaByAccountAsync(filter.AccountId, true);
             var promotionCriteria = retval as IEnumerable<PromotionCriterion>;
             if (filter.PromotionId > 0)
             {
                 promotionCriteria = promotionCriteria.Where(p => p.PromotionId == filter.PromotionId);
             }
             if (filter.AssociatedProductId > 0)
             {
                 promotionCriteria = promotionCriteria.Where(p => p.AssociatedProductId == filter.AssociatedProductId);
             }
             if (filter.AssociatedProductVariantId > 0)
             {
                 promotionCriteria = promotionCriteria.Where(p => p.AssociatedProductVariantId == filter.AssociatedProductVariantId);
             }
             if (filter.ItemOrderQuantity > 0)
             {
                 // Both bounds are inclusive: quantity 3 keeps a criterion with range 1 to 5 and
                 // drops one with range 4 to 10.
                 promotionCriteria = promotionCriteria.Where(p => p.MinimumItemQuantity <= filter.ItemOrderQuantity && p.MaximumItemQuantity >= filter.ItemOrderQuantity);
             }
             if (filter.OrderValue > 0)
             {
                 promotionCriteria = promotionCriteria.Where(p => p.MinimumOrderValue <= filter.OrderValue && p.MaximumOrderValue >= filter.OrderValue);
             }
             // The Where filters are lazy and only run here, when the sequence is counted and
             // copied into the returned collection.
             retval = promotionCriteria.ToBaseEntityCollection<PromotionCriterion, PromotionCriterionCollection>(promotionCriteria.Count());
                return retval;
        }

        // Uncached path: criteria with status 10 for filter.PromotionId, newest first, paged by
        // the filter, with the filter object itself supplying the parameters.
        var queryConstraint = " PromotionId=@PromotionId and Status=10";

        var orderBy = " id desc";
        
        retval = await db.PromotionCriteria.Query<PromotionCriterion>(queryConstraint)
            .Params(filter)
            .Paginated(filter.PageIndex, filter.PageSize, orderBy)
            .FetchAsync<PromotionCriterion, PromotionCriterionCollection>();

        return retval;
    }
    
    public static async Task<PromotionCriterion> GetPromotionCriterionAsync(long Id)
    {
        if (Id <= 0)
            return null;

        using var db = new DbCentre();
        
        return await db.PromotionCriteria.Query<PromotionCriterion>("Id = @Id")
            .Params(new { Id })
            .FetchAsync<PromotionCriterion>();
    }
    
    private static void SaveCheck(PromotionCriterion model, DbCentre db)
    {

    }

    public static async Task<PromotionCriterion> CreatePromotionCriterion(PromotionCriterion model)
    {
        using var db = new DbCentre();
        using IDbTransaction transaction = await db.GetDbTransactionAsync();

        SaveCheck(model, db);

        model.Status = EntityStatus.Valid;

        var criterionId = await db.PromotionCriteria.Insert(model).ExecuteInsertAsync();
        if (criterionId > 0)
        {
            // The new id is copied onto the model, so the caller gets it without a reload.
            model.Id = criterionId;
            transaction.Commit();
            // The account list is rebuilt after commit, so cached lookups include the new row.
            await GetPromotionCriteriaByAccountAsync(model.AccountId, true);
            return model;
        }
        return null;
    }

    public static async Task<PromotionCriterion> UpdatePromotionCriterion(PromotionCriterion model)
    {
        using var db = new DbCentre();
        using IDbTransaction transaction = await db.GetDbTransactionAsync();
        SaveCheck(model, db);
        var isUpdated = await db.PromotionCriteria.Update(model, "Id=@Id").ExecuteAsync();
        // Commit and cache refresh happen only when a row matched the model's Id; otherwise null
        // is returned.
        if (isUpdated > 0)
        {
            transaction.Commit();
            await GetPromotionCriteriaByAccountAsync(model.AccountId, true);
            return model;
        }

        return null;
    }

    public static async Task<bool> DeletePromotionCriterionAsync(long id)
    {
        if (id <= 0)
            return false;
        using var db = new DbCentre();
        using IDbTransaction trans = await db.GetDbTransactionAsync();

        // Soft delete: the row stays with status Deleted, and the change is committed only when
        // exactly one row was affected.
        var recordsChanged = await db.PromotionCriteria.FullQuery<PromotionCriterion>("update Promotions_Criteria set status = @status where Id = @id")
            .Params(new
            {
                status = EntityStatus.Deleted,
                id
            })
            .ExecuteAsync();
        if (recordsChanged == 1)
        {
            trans.Commit();
            // The criterion is reloaded by id with no status filter to find its account for the
            // cache rebuild. A search-removal job is then queued for the id.
            await GetPromotionCriteriaByAccountAsync((await GetPromotionCriterionAsync(id)).AccountId, true);
            OeCore.Instance.QueueJob<PromotionCriterion>(JobQueueType.DeleteSearchableEntity, id);
            return true;
        }

        return false;
    }
    
    public static async Task<PromotionCriterionCollection> GetPromotionCriteriaByAccountAsync(long accountId, bool skipCache = false)
    {
        var retval = new PromotionCriterionCollection();
        if (accountId <= 0)
            return retval;
        // Without skipCache, the indexed list is returned as it is, with no database fallback.
        if (!skipCache)
        {
             retval = await PlatformIndex.GetFromIndexAsync<PromotionCriterion, PromotionCriterionCollection>(
                PromotionCriterionCollection.GetAllCriteriaByAccountIndexId(accountId));
                return retval;
        }
        
        using var db = new DbCentre();
        // Active criteria only: status 10, promotion status 10, and current UTC time inside the
        // promotion's window, where a missing start or end counts as open.
        var constraint = " Status = 10 and AccountId = @accountId and promotionStatus = 10" +
                         " and ISNULL(PromotionStartOnUtc, sysutcdatetime())<= sysutcdatetime() and ISNULL(PromotionEndOnUtc, sysutcdatetime())>= sysutcdatetime()";
        retval = await db.PromotionCriteria.Query<PromotionCriterion>(constraint, "Id desc")
            .Params(new { accountId })
            .FetchAsync<PromotionCriterion, PromotionCriterionCollection>();

        // Indexing runs in the background without being awaited, so the result is returned before
        // the index is written.
        if(retval != null)
            ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync<PromotionCriterion, PromotionCriterionCollection>(
                retval, PromotionCriterionCollection.GetAllCriteriaByAccountIndexId(accountId), null, true, true));

        return retval;
    }
}

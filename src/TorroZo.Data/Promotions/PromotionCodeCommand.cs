/*
 * Reads and writes promotion code rows through DbCentre's PromotionCodes table. The list query
 * builds its where clause by appending " and ..." fragments for each filter field that is set,
 * binds the filter object as the parameters, and pages the rows newest id first. Create, update
 * and delete each open their own DbCentre and transaction. They commit only when the statement
 * reports success; otherwise they return null or false and the transaction is disposed
 * uncommitted.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Promotions;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Promotions;

public static class PromotionCodeCommand
{
    public static async Task<PromotionCodeCollection> GetPromotionCodesAsync(PromotionCodeFilter filter)
    {
        using DbCentre db = new ();
        // Starting from 1=1 lets every later fragment begin with " and", whichever filters apply.
        var condition = " 1=1";
        if (filter.Sta == PromotionCodeSta.Effective)
        {
            // A usageLimit of zero or less means unlimited; otherwise uses must remain, e.g. limit
            // 5 with usage 5 is excluded and usage 4 is included.
            condition += " and accountId = @accountId and status = 10 and promotionStatus = 10 and (usageLimit <=0 or usageLimit - usage>0)";
            // A null start or end falls back to the current time, so a missing bound never
            // excludes a code.
            condition += " and ISNULL(promotionStartFromUtc, SYSUTCDATETIME()) <= SYSUTCDATETIME() and ISNULL(promotionEndOnUtc,SYSUTCDATETIME()) >= SYSUTCDATETIME()";
        }
        
        if (filter.PromotionId > 0) condition += " and PromotionId=@PromotionId";
        // ISNULL makes a code with no SiteId match whichever site is requested; the sales channel
        // check below works the same way.
        if (filter.SiteId > 0) condition += " and ISNULL(SiteId, @siteId) = @siteId";
        if (filter.SalesChannelId > 0) condition += " and ISNULL(salesChannelId,@salesChannelId) = @salesChannelId";
        if (filter.PromotionCodes != null && filter.PromotionCodes.Count > 0)
        {
            // The codes are written into the SQL as a literal list, with single quotes doubled, so
            // O'K becomes 'O''K'.
            var postKeywords = string.Join("','", filter.PromotionCodes.Select(c => c?.Replace("'", "''")).ToArray());
            condition += " and code in ('" + postKeywords + "')";
        }
        // NameKeywords is compared for equality with code, not as a pattern.
        if (filter.NameKeywords.IsNotNullOrEmpty()) condition += " and code=@NameKeywords";
        if (filter.Status > 0)
        {
            condition += " and Status=@Status";
        }
        var order = " id desc";
        return await db.PromotionCodes
            .Query(condition)
            .Params(filter)
            .Paginated(filter.PageIndex, filter.PageSize, order)
            .FetchAsync<PromotionCodeCollection>();
    }

    public static async Task<PromotionCode> GetPromotionCodeAsync(long Id)
    {
        // Non-positive ids return null without opening a connection.
        if (Id <= 0)
            return null;
        using DbCentre db = new DbCentre();
        return await db.PromotionCodes
            .Query("Id = @Id")
            .Params(new {Id})
            .FetchAsync<PromotionCode>();
    }

    /// <summary>
    /// Throws when Code is null or empty, which stops the write before anything is sent.
    /// </summary>
    private static void SaveCheck(PromotionCode model, DbCentre db)
    {
        if (model.Code.IsNullOrEmpty())
        {
            throw new TorroZoException("Code is empty");
        }
    }

    public static async Task<PromotionCode> CreatePromotionCode(PromotionCode model)
    {
        using DbCentre db = new ();
        // The transaction is opened before the check, so a thrown check disposes it uncommitted.
        using var transaction = await db.GetDbTransactionAsync();
        SaveCheck(model, db);
        model.Status = EntityStatus.Active;
        model.CreatedOnUtc = DateTime.UtcNow;
        // The new id is copied onto the model only when it is positive, and only then is the
        // transaction committed.
        var id = await db.PromotionCodes.Insert(model,true).ExecuteInsertAsync();
        if (id > 0)
        {
            model.Id = id;
            transaction.Commit();
            return model;
        }
        return null;
    }

    public static async Task<PromotionCode> UpdatePromotionCode(PromotionCode model)
    {
        using DbCentre db = new ();
        using var transaction = await db.GetDbTransactionAsync();
        SaveCheck(model, db);
        var ret = await db.PromotionCodes.Update(model)
            .Where("Id=@Id")
            .ExecuteAsync();
        // A zero count means no row had this Id; null is returned and nothing is committed.
        if (ret > 0)
        {
            transaction.Commit();
            return model;
        }
        return null;
    }

    
    public static async Task<bool> DeletePromotionCodeAsync(long id)
    {
        // Non-positive ids return false without touching the database.
        if(id>0)
            using (DbCentre db = new DbCentre())
            using (var trans = await db.GetDbTransactionAsync())
            {
                // Soft delete: the row is kept with a Deleted status, and the commit happens only
                // when exactly one row changed.
                if (await db.PromotionCodes
                        .FullQuery("update Promotions_Codes set status = @status where Id = @id")
                        .Params(new {status = EntityStatus.Deleted,id})
                        .ExecuteAsync()== 1)
                {
                    trans.Commit();
                    return true;
                }    
            }
        return false;
    }
}

/*
 * Stores and reads opportunity rows: create, update, fetch by id, soft-delete one or many, and
 * paged search within an account. Each method opens its own DbCentre. The write methods also open
 * a transaction and commit only when the statement reports a positive new id or affected rows.
 * Create and update run Validate inside that transaction, then re-read the row through
 * GetOpportunityAsync on a separate connection after the commit. Deletes only change the status
 * column, and both Validate and the search ignore rows whose Status is 20.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Sales;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sales;

public class OpportunitiesCommand
{
    private static void Validate(Opportunity model,DbCentre db)
    {
        if (model==null)
            throw new TorroZoDbException("The model is null");
        if (string.IsNullOrEmpty(model.Name))
            throw new TorroZoException("Opportunity name is required.", false);
        if (model.AccountId==0)
            throw new TorroZoException("Opportunity AccountId is required.", false);
        var repeatName=db.Opportunities.Query("AccountId=@AccountId and Name=@Name and Id<>@Id and Status<>20",
                                              new string[] { "Id" })
                       .Params(new
                        {
                            model.AccountId,
                            model.Name,
                            model.Id
                        }).ExecuteScalarAsync<long>().Result;
        if (repeatName != 0)
            throw new TorroZoException("Opportunity name is repeat.", false);
    }
    public static async Task<Opportunity> CreateOpportunityAsync(Opportunity model)
    {
        using var db=new DbCentre();
        var trans=await db.GetDbTransactionAsync();
        try
        {
            Validate(model,db);
            // Status and CreatedOnUtc are always set here, overriding whatever the caller
            // supplied.
            model.Status = EntityStatus.Active;
            model.CreatedOnUtc=DateTime.UtcNow;
            var id = await db.ExecuteInsertAsync(db.Opportunities.Insert(model));
            // Only a positive new id leads to a commit; the caller gets a freshly fetched instance
            // rather than model itself, and any other id returns null without committing.
            if (id>0)
            {
                trans.Commit();
                model.Id = id;
                return await GetOpportunityAsync(id);
            }
            return null;
        }
        finally
        {
            // Runs on every path, including when Validate throws, so the transaction is always
            // disposed.
            trans?.Dispose();
        }
    }
    public static async Task<Opportunity> UpdateOpportunityAsync(Opportunity Opportunity)
    {
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();
        try
        {
            Validate(Opportunity, db);
            // Loads the stored row so a missing Id fails here, before anything is written.
            var model = await db.Opportunities.Query("Id=@Id").Params(new { Id = Opportunity.Id }).FetchAsync<Opportunity>();
            if (model== null)
                throw new Exception("The Opportunity id is invalid.");
            // An incoming Draft status means "keep the stored status": if the row is stored as
            // Active and the caller sends Draft, Active is written back.
            if (Opportunity.Status == EntityStatus.Draft)
                Opportunity.Status = model.Status;
            var result= await db.ExecuteAsync(db.Opportunities.Update(Opportunity, "Id = @Id"));
            if (result>0)
            {
                trans.Commit();
                return await GetOpportunityAsync(Opportunity.Id);
            }
            return null;
        }
        finally
        {
            trans?.Dispose();
        }
    }
    public static async Task<Opportunity> GetOpportunityAsync(long OpportunityId)
    {
        // Non-positive ids return null without opening a connection.
        if (OpportunityId>0)
        {
            using var db = new DbCentre();
            return await db.Opportunities.Query("Id=@OpportunityId").Params(new
            {
                OpportunityId
            }).FetchAsync<Opportunity>();
        }
        return null;
    }
    public static async Task<bool> DeleteOpportunityAsync(long OpportunityId)
    {
        if (OpportunityId>0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            var result = await db.ExecuteAsync(
                    db.Opportunities.FullQuery("update Opportunities set status = @status where Id = @OpportunityId")
                        .Params(new
                        {
                            status = EntityStatus.Deleted,
                            OpportunityId
                        }));
            // Commits only when exactly one row changed, so an unknown id returns false.
            if (result==1)
            {
                trans.Commit();
                return true;
            }
        }
        return false;
    }
    public static async Task<int> DeleteOpportunitiesAsync(long accountId,long[] ids)
    {
        // An empty array returns 0 without a query.
        if (ids.Length>0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // The ids are longs joined by commas, so [3, 7] produces "Id in (3,7)". The AccountId
            // condition means ids belonging to other accounts are left unchanged and are not
            // counted in the returned total.
            var sql = "update Opportunities set status = @status where AccountId=@accountId and Id in (";
            sql += string.Join(',', ids);
            sql += ")";
            int result = await db.ExecuteAsync(
                    db.Opportunities.FullQuery(sql)
                        .Params(new
                        {
                            accountId,
                            status = EntityStatus.Deleted
                        }));
            if (result > 0)
            {
                trans.Commit();
                return result;
            }
        }
        return 0;
    }

    public static async Task<OpportunityCollection> GetOpportunitiesAsync(OpportunityQuery sea)
    {
        using var db = new DbCentre();
        var where = " AccountId = @AccountId";
            where += " and Status <> 20 ";
        // The keyword is matched anywhere in Name, because the wildcards are concatenated around
        // the parameter in SQL.
        if (sea.NameKeywords.IsNotNullOrEmpty())
        {
            where += " and (Name like '%'+@NameKeywords+'%')";
        }
        if (sea.OpportunityStageId > 0)
        {
            where += " and OpportunityStageId=@OpportunityStageId";
        }
        // All three parameters are always passed, even when their condition was not added to the
        // filter.
        var q = db.Opportunities.Query(where)
                   .Params(new
                    {
                        sea.AccountId,
                        sea.NameKeywords,
                        sea.OpportunityStageId
                   });
        // The default sort is written back into sea, so the caller's query object is changed.
        if (string.IsNullOrEmpty(sea.Sort))
        {
            sea.Sort = "Id desc";
        }
        return await q.Paginated(sea.PageIndex,sea.PageSize,sea.Sort).FetchAsync<Opportunity, OpportunityCollection>();
    }

}

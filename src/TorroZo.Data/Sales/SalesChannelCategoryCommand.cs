/*
 * Manages hierarchical sales channel categories: paged listing, create, cached single fetch,
 * update, and cascading soft delete. Each category has a ParentId and a hasChild flag. Every write
 * recomputes that flag for the affected rows through UpdateHasChildAsync on the caller's DbCentre,
 * before the commit. Single fetches use PlatformIndex as a cache. Writers reload with skipCache
 * set to true so the fresh row is passed back to the index. Delete removes the category and its
 * descendants from the index after committing. In the write methods, exceptions are logged, rolled
 * back and returned as null or false.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Sales;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sales;

public static class SalesChannelCategoryCommand
{
    public static async Task<SalesChannelCategoryCollection> GetSalesChannelCategoriesAsync(long accountId
                                                                              , long parentCategoryId = 0
                                                                              , int pageSize = 0, int pageIndex = 0
                                                                              , string nameKeywords = ""
                                                                              , EntityStatus? categoryStatus = null)
    {
        // A non-positive account returns an empty collection without querying.
        if (accountId <= 0) return new SalesChannelCategoryCollection();
        using var db = new DbCentre();
        var sql = "accountId=@AccountId";
        // A parentCategoryId of 0 adds no parent filter, so all levels are listed rather than only
        // top-level rows. ISNULL maps a null parentId to 0, but the condition is only added for
        // positive ids.
        if (parentCategoryId > 0)
            sql += " and ISNULL(parentId,0)=@ParentCategoryId";
        // A null categoryStatus lists every status.
        if (categoryStatus != null)
            sql += " and status=@CategoryStatus";
        if (nameKeywords.IsNotNullOrEmpty())
            sql += " and name like '%'+@NameKeywords+'%'";
        var q = db.SalesChannelCategories
                  .Query(sql)
                  .Params(new
                   {
                       accountId,
                       parentCategoryId,
                       categoryStatus,
                       nameKeywords
                   });
       // Results are always ordered by id ascending.
       return await q.Paginated(pageIndex: pageIndex, pageSize: pageSize, "id asc")
                      .FetchAsync<SalesChannelCategory, SalesChannelCategoryCollection>();
    }

    public static async Task<SalesChannelCategory> CreateSalesChannelCategoryAsync(SalesChannelCategory salesChannelCategory)
    {
        // Only new objects with Id 0 are inserted, and their status is always set to Active.
        if (salesChannelCategory == null || salesChannelCategory.Id != 0)
            return null;
        salesChannelCategory.Status = EntityStatus.Active;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            var newRecordId = await db.ExecuteInsertAsync(
                db.SalesChannelCategories.Insert(salesChannelCategory));
            if (newRecordId > 0)
            {
                // Recomputing the parent's hasChild before the commit means the new row and the
                // parent's flag are committed together.
                if (salesChannelCategory.ParentId > 0)
                    await UpdateHasChildAsync(db, salesChannelCategory.ParentId);
                transaction.Commit();
                // Reloads with skipCache so the stored row, not a cached copy, is returned and
                // indexed.
                return await GetSalesChannelCategoryAsync(newRecordId, true);
            }
        }
        catch (Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e,e.Message);
            transaction.Rollback();
        }

        // Reached when the insert returns a non-positive id, which leaves the transaction
        // uncommitted, or when an exception has been logged and rolled back.
        return null;
    }

    public static async Task<SalesChannelCategory> GetSalesChannelCategoryAsync(long SalesChannelCategoryId,bool skipCache = false)
    {
        // Only id 0 short-circuits; any other id goes to the cache and then the database.
        if (SalesChannelCategoryId == 0) return null;
        // A database hit is written to the index, but a miss is not, so a later call queries
        // again.
        var model = skipCache
                        ? null
                        : await PlatformIndex.GetFromIndexAsync<SalesChannelCategory>(SalesChannelCategoryId);
        if (model!=null)
        {
            return model;
        }
        using (var db = new DbCentre())
        {
            model = await db.SalesChannelCategories.Query("id = @SalesChannelCategoryId")
                        .Params(new
                         {
                             SalesChannelCategoryId
                         })
                        .FetchAsync<SalesChannelCategory>();
        }

        if (model!= null)
            await PlatformIndex.IndexItAsync(model);
        return model;

    }

    public static async Task<SalesChannelCategory> UpdateSalesChannelCategoryAsync(SalesChannelCategory category)
    {
        // Both Id and AccountId must be positive. Status is forced to Active, so any update also
        // reactivates the category.
        if (!(category?.Id > 0) || !(category?.AccountId > 0))
            return null;
        category.Status = EntityStatus.Active;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // The stored parentId is read before the update so a move can be detected by comparing
            // it with the incoming ParentId afterwards.
            var originalSalesChannelCategoryParentId = await db.ExecuteScalarAsync<long>("select parentId from SalesChannelCategories where id=@Id",
                                                                                  new
                                                                                  {
                                                                                      category.Id
                                                                                  });

            var updatedRecordCount = await db.ExecuteAsync(
                db.SalesChannelCategories
                  .Update(category, "id = @Id")
                  .AddParams(new
                   {
                       category.Id
                   }));
            if (updatedRecordCount > 0)
            {
                // On a move, the old parent, the new parent and the category itself are
                // recomputed. For example, moving category 9 from parent 4 to parent 6 refreshes 4
                // (which may have lost its only child), 6 (which gains one) and 9.
                if (category.ParentId != originalSalesChannelCategoryParentId)
                {
                    if (originalSalesChannelCategoryParentId > 0)
                        await UpdateHasChildAsync(db, originalSalesChannelCategoryParentId);
                    if (category.ParentId > 0)
                        await UpdateHasChildAsync(db, category.ParentId);
                    await UpdateHasChildAsync(db, category.Id);
                }
                else
                {
                    await UpdateHasChildAsync(db,category.Id);
                }

                transaction.Commit();
                return await GetSalesChannelCategoryAsync(category.Id, true);
            }
        }
        catch (Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
            transaction.Rollback();
        }
        return null;
    }

    /// <summary>
    /// Sets hasChild to 1 when at least one row has parentId equal to this id and status 10, and to
    /// 0 otherwise. A null db or a non-positive id does nothing.
    /// </summary>
    private static async Task UpdateHasChildAsync(DbCentre db, long categoryId)
    {
        if (db==null) return;
        if (categoryId > 0)
        {
            await
                db.ExecuteAsync("update SalesChannelCategories set hasChild=IIF((select count(id) from SalesChannelCategories p where p.parentId=SalesChannelCategories.id and p.status=10)=0,0,1) where id=@CategoryId",
                                new
                                {
                                    CategoryId = categoryId
                                });
        }
    }

    public static async Task<bool> DeleteSalesChannelCategoryAsync(long categoryId)
    {
        if (categoryId > 0)
        {
            using (var db = new DbCentre())
            {
                using var transaction = await db.GetDbTransactionAsync();
                try
                {
                    // One statement changes the status of the category and of every id returned by
                    // fn_SalesChannelCategories_GetHierarchicalChildrenIds for it.
                    var deletedRecordCount = await db.ExecuteAsync("update SalesChannelCategories set status=@Status where Id=@Id or Id in (select childId from fn_SalesChannelCategories_GetHierarchicalChildrenIds(@Id))",
                                                                   new
                                                                   {
                                                                       Status = EntityStatus.Deleted,
                                                                       Id = categoryId
                                                                   });
                    if (deletedRecordCount > 0)
                    {
                        // The row still exists after the status change, so its parentId can be
                        // read here. Recomputing the parent's flag makes it reflect the changed
                        // status.
                        var parentCategoryId = await db.ExecuteScalarAsync<long>("select parentId from SalesChannelCategories where id=@Id",
                                                                                 new
                                                                                 {
                                                                                     Id = categoryId
                                                                                 });
                        if (parentCategoryId > 0)
                            await UpdateHasChildAsync(db, parentCategoryId);
                        // Descendant ids are collected before the commit so their index entries
                        // can be removed afterwards.
                        var childIds = await db.FetchEnumerableAsync<long>("select childId from fn_SalesChannelCategories_GetHierarchicalChildrenIds(@Id)",
                                                                           new
                                                                           {
                                                                               Id = categoryId
                                                                           });
                        transaction.Commit();
                        // Index removal happens only after the commit, using stub objects that
                        // carry just the Id.
                        SalesChannelCategory category = new SalesChannelCategory();
                        category.Id = categoryId;
                        await PlatformIndex.IndexDeleteAsync(category);
                        foreach (var childId in childIds)
                            await PlatformIndex.IndexDeleteAsync(new SalesChannelCategory { Id = childId });
                        return true;
                    }
                    // Zero changed rows means the id did not match, so the transaction is rolled
                    // back and false is returned.
                    transaction.Rollback();
                }
                catch (Exception e)
                {
                    OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                    transaction.Rollback();
                }
            }
        }
        return false;
    }
}

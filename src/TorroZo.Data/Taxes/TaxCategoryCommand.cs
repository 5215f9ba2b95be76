/*
 * Reads and writes tax categories, which form a parent-child tree per account, through DbCentre
 * and uses the platform index as a read cache. Each write runs in a transaction and recomputes the
 * stored hasChild flag, via UpdateHasChildAsync, of every category whose set of children may have
 * changed. It then commits and rereads the row with GetTaxCategoryAsync, skipping the cache so the
 * fresh row is indexed again. Deletes are soft: the category and all its descendants get the
 * Deleted status, and their index entries are dropped after commit. Failures are logged, rolled
 * back and reported as null or false.
 */
#region Using

using TorroZo.Common.Taxes;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Taxes
{
    public class TaxCategoryCommand
    {
        public static async Task<TaxCategoryCollection> GetTaxCategoriesAsync(long accountId,
            long parentCategoryId = 0, int pageSize = 0, int pageIndex = 0, string nameKeywords = "",
            EntityStatus? categoryStatus = default)
        {
            // A non-positive account id yields an empty collection without touching the database.
            if (accountId <= 0) return new TaxCategoryCollection();

            using var db = new DbCentre();
            // Each filter is appended only when its argument is set. A parentCategoryId of 0 means
            // no parent filter, so categories at every level are returned, not just roots.
            var whereClause = "accountId=@AccountId";
            if (parentCategoryId > 0) whereClause += " and ISNULL(parentId,0)=@ParentCategoryId";
            if (categoryStatus.HasValue) whereClause += " and status=@CategoryStatus";
            // The name filter is a substring match that concatenates the bound parameter inside
            // SQL, so the keywords never become part of the SQL text.
            if (nameKeywords.IsNotNullOrEmpty()) whereClause += " and name like '%'+@NameKeywords+'%'";
            // All four parameters are bound even when their clause was not added; unused ones are
            // simply not referenced. Rows are ordered by id ascending so paging is stable.
            var dbQuery = db.TaxCategories.Query(whereClause)
                .Params(new
                {
                    AccountId = accountId,
                    ParentCategoryId = parentCategoryId,
                    CategoryStatus = categoryStatus,
                    NameKeywords = nameKeywords
                })
                .Paginated(pageIndex, pageSize, "id asc");
            return await dbQuery.FetchAsync<TaxCategory, TaxCategoryCollection>();
        }

        public static async Task<TaxCategory> CreateTaxCategoryAsync(TaxCategory taxCategory)
        {
            // Only a new category is accepted: null, or a category that already carries an Id,
            // returns null.
            if (taxCategory is null || taxCategory.Id != default) return null;
            // New categories are always created Active, whatever status the caller set.
            taxCategory.Status = EntityStatus.Active;
            using (var db = new DbCentre())
            using (var transaction = await db.GetDbTransactionAsync())
            {
                try
                {
                    var dbQuery = db.TaxCategories.Insert(taxCategory, grabKey: true);
                    var taxCategoryId = await dbQuery.ExecuteInsertAsync();
                    // A non-positive id means no row was inserted; control then falls through to
                    // return null without committing.
                    if (taxCategoryId > 0)
                    {
                        // The parent's hasChild flag is recomputed before commit, so the new child
                        // and the flag change are committed together.
                        if (taxCategory.ParentId > 0)
                            await UpdateHasChildAsync(db, taxCategory.ParentId);
                        transaction.Commit();
                        // Rereads with skipCache so the row comes from the database, and the read
                        // then re-indexes it in the background.
                        return await GetTaxCategoryAsync(taxCategoryId, skipCache: true);
                    }
                }
                catch (Exception e)
                {
                    OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                    transaction.Rollback();
                }
            }

            return null;
        }

        public static async Task<TaxCategory> GetTaxCategoryAsync(long taxCategoryId, bool skipCache = false)
        {
            // Only an id of exactly 0 is rejected here; any other id goes to the cache and then
            // the database.
            if (taxCategoryId == default) return null;
            // The index is consulted first unless skipCache is set. Writers pass skipCache after
            // commit so that a stale cached copy is not returned.
            var taxCategory = skipCache
                ? null
                : await PlatformIndex.GetFromIndexAsync<TaxCategory>(taxCategoryId);
            if (taxCategory is not null) return taxCategory;
            using (var db = new DbCentre())
            {
                var dbQuery = db.TaxCategories.Query(condition: "id = @TaxCategoryId")
                    .Params(new
                    {
                        TaxCategoryId = taxCategoryId
                    });
                taxCategory = await dbQuery.FetchAsync<TaxCategory>();
            }

            // A database hit is written to the index fire-and-forget, so the caller does not wait
            // for indexing.
            if (taxCategory is not null) ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync(taxCategory));
            return taxCategory;
        }

        public static async Task<TaxCategory> UpdateTaxCategoryAsync(TaxCategory category)
        {
            // Both Id and AccountId must be positive; otherwise, including for a null category,
            // null is returned.
            if (!(category?.Id > 0) || !(category?.AccountId > 0)) return null;
            // The status is always set to Active, so updating a category also reactivates it.
            category.Status = EntityStatus.Active;
            using (var db = new DbCentre())
            using (var transaction = await db.GetDbTransactionAsync())
            {
                try
                {
                    // The stored parent id is read before the update, because afterwards the row
                    // already holds the new value and a move could no longer be detected.
                    var originalTaxCategoryParentId = await db.ExecuteScalarAsync<long>(
                        "select parentId from taxCategories where id=@Id",
                        new { category.Id });
                    var dbQuery = db.TaxCategories.Update(category, "id = @Id")
                        .AddParams(new { category.Id });
                    if (await dbQuery.ExecuteAsync() > 0)
                    {
                        // When the parent changed, the old and the new parent may each have lost
                        // or gained a child, so both are recomputed along with the category
                        // itself. Example: moving category 7 from parent 3 to parent 5 recomputes
                        // hasChild for 3, 5 and 7, and a parent id of 0 is skipped.
                        if (category.ParentId != originalTaxCategoryParentId)
                        {
                            if (originalTaxCategoryParentId > 0)
                                await UpdateHasChildAsync(db, originalTaxCategoryParentId);
                            if (category.ParentId > 0)
                                await UpdateHasChildAsync(db, category.ParentId);
                            await UpdateHasChildAsync(db, category.Id);
                        }
                        else
                        {
                            await UpdateHasChildAsync(db, category.Id);
                        }

                        transaction.Commit();
                        return await GetTaxCategoryAsync(category.Id, skipCache: true);
                    }
                }
                catch (Exception e)
                {
                    OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                    transaction.Rollback();
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputes one category's stored hasChild flag from its current children, using the
        /// caller's DbCentre rather than opening a new one. A null db or a non-positive id does
        /// nothing.
        /// </summary>
        private static async Task UpdateHasChildAsync(DbCentre db, long categoryId)
        {
            if (db is null) return;
            // Sets hasChild to 1 when at least one row has this category as its parentId and
            // status 10, and to 0 otherwise; children with any other status do not count.
            if (categoryId > 0)
                await db.ExecuteAsync(
                    @"update TaxCategories set hasChild=IIF((select count(id) from TaxCategories p where p.parentId=TaxCategories.id and p.status=10)=0,0,1) where id=@CategoryId",
                    new { CategoryId = categoryId });
        }


        public static async Task<bool> DeleteTaxCategoryAsync(long categoryId)
        {
            // Non-positive ids return false without opening a connection.
            if (categoryId > 0)
                using (var db = new DbCentre())
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    try
                    {
                        // One statement soft-deletes the category and every descendant returned by
                        // fn_TaxCategories_GetHierarchicalChildrenIds by setting the Deleted
                        // status; the rows themselves stay in the table.
                        if (await db.ExecuteAsync(
                            "update TaxCategories set status=@Status where Id=@Id or Id in (select childId from fn_TaxCategories_GetHierarchicalChildrenIds(@Id))",
                            new { Status = EntityStatus.Deleted, Id = categoryId }) > 0)
                        {
                            // The parent's flag is refreshed so it reflects the change among its
                            // children.
                            var parentCategoryId =
                                await db.ExecuteScalarAsync<long>("select parentId from TaxCategories where id=@Id", new { Id = categoryId });
                            if (parentCategoryId > 0)
                                await UpdateHasChildAsync(db, parentCategoryId);
                            // Descendant ids are collected before commit so their index entries
                            // can be removed afterwards.
                            var childIds = await db.FetchEnumerableAsync<long>(
                                "select childId from fn_TaxCategories_GetHierarchicalChildrenIds(@Id)", new { Id = categoryId });
                            transaction.Commit();
                            // Index entries are removed only after commit, in the background:
                            // first for the category itself, then for each descendant.
                            ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexDeleteAsync<TaxCategory>(new TaxCategory
                            {
                                Id = categoryId
                            }));
                            foreach (var childId in childIds)
                                ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexDeleteAsync<TaxCategory>(new TaxCategory
                                {
                                    Id = childId
                                }));
                            return true;
                        }

                        // When no row matched the id, the transaction is rolled back and false is
                        // returned.
                        transaction.Rollback();
                    }
                    catch (Exception e)
                    {
                        OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                        transaction.Rollback();
                    }
                }

            return false;
        }
    }
}

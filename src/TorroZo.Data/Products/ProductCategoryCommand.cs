/*
 * Reads and writes product categories through DbCentre, keeping each category's hasChild flag and
 * the flattened hierarchy in line with parent links. Create, update and delete each open one
 * transaction and call UpdateHasChildAsync inside it for the categories they touch, so the flag
 * refresh commits or rolls back together with the row change. After a successful commit, create
 * and update reload the row through GetProductCategoryAsync, which opens its own connection.
 * Exceptions inside a transaction are logged and rolled back, and the caller gets null or false
 * instead.
 */
using System.Data;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Products;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Products;

public class ProductCategoryCommand
{
    public static async Task<ProductCategoryCollection> GetProductCategoriesAsync(long accountId, long parentCategoryId = 0,
        int pageSize = 0, int pageIndex = 0, string nameKeywords = "", EntityStatus? categoryStatus = null)
    {
        // A non-positive accountId returns an empty collection without touching the database.
        if (accountId <= 0)
            return new ProductCategoryCollection();

        using var db = new DbCentre();

        var queryConstraint = "accountId=@accountId";
        // ISNULL turns a missing parentId into 0, so the default parentCategoryId of 0 selects
        // top-level categories.
        queryConstraint += " and ISNULL(parentId,0)=@parentCategoryId";

        if (categoryStatus != null)
        {
            queryConstraint += " and status=@categoryStatus";
        }
        
        if (nameKeywords.IsNotNullOrEmpty())
        {
            // The keyword is bound as a parameter and wrapped in % in SQL, so a keyword of 'shoe'
            // matches any name containing it.
            queryConstraint += " and name like '%'+@NameKeywords+'%'";
        }

        // Rows come back ordered by sortOrder ascending, one page as chosen by pageIndex and
        // pageSize.
        return await db.ProductCategories.Query<ProductCategory>(queryConstraint)
            .Params(new
            {
                accountId,
                parentCategoryId,
                categoryStatus,
                NameKeywords = nameKeywords
            })
            .Paginated(pageIndex, pageSize, "sortOrder asc")
            .FetchAsync<ProductCategory, ProductCategoryCollection>();
    }
    
    public static async Task<ProductCategory> CreateProductCategoryAsync(ProductCategory productCategory)
    {
        // Null input also returns null, since a null Id compares unequal to 0; only unsaved
        // categories with Id 0 are inserted.
        if (productCategory?.Id != 0)
            return null;
        // New categories are stored as Valid, whatever status the caller set.
        productCategory.Status = EntityStatus.Valid;
        using var db = new DbCentre();
        using var transaction =await db.GetDbTransactionAsync();

        try
        {
            var productCategoryId = await db.ProductCategories.Insert(productCategory).ExecuteInsertAsync();
            if (productCategoryId > 0)
            {
                // A new child changes its parent's children, so the parent's hasChild flag is
                // refreshed inside the same transaction.
                if (productCategory.ParentId > 0)
                    await UpdateHasChildAsync(db, productCategory.ParentId);
                transaction.Commit();
                // The reload runs after commit, so the returned row holds the stored values,
                // including the new Id.
                return await GetProductCategoryAsync(productCategoryId);
            }
        }
        catch (System.Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
            transaction.Rollback();
        }

        // Reached when the insert yields no id or an exception was caught.
        return null;
    }

    public static async Task<ProductCategory> GetProductCategoryAsync(long productCategoryId)
    {
        if (productCategoryId == 0)
            return null;
        
        using var db = new DbCentre();

        return await db.ProductCategories.Query<ProductCategory>("id = @productCategoryId")
            .Params(new
            {
                productCategoryId
            })
            .FetchAsync<ProductCategory>();
    }

    public static async Task<ProductCategory> UpdateProductCategoryAsync(ProductCategory category)
    {
        // Requires a saved category (positive Id) with a positive AccountId; otherwise nothing is
        // written.
        if (!(category?.Id > 0) || category.AccountId <= 0)
            return null;
        
        // An Invalid status becomes Valid on update; other statuses, such as Deleted, are kept as
        // given.
        if (category.Status == EntityStatus.Invalid)
            category.Status = EntityStatus.Valid;

        using var db = new DbCentre();
        using var transaction =await db.GetDbTransactionAsync();
        try
        {
            // The stored parent is read before the update, because afterwards the row already
            // holds the new parentId and a move could not be detected.
            var originalProductParentId = await db.ExecuteScalarAsync<long>("select parentId from productcategories where id=@Id",new 
            {
                category.Id
            });
            
            if (await db.ProductCategories.Update(category, "id = @Id").AddParams(new
                {
                    category.Id
                }).ExecuteAsync() > 0)
            {
                // Example: moving category 9 from parent 5 to parent 7 refreshes 5 (it may have
                // lost its last child), 7 (it gained one) and 9 itself; a parent of 0 is skipped.
                if (category.ParentId != originalProductParentId)
                {
                    if (originalProductParentId > 0)
                        await UpdateHasChildAsync(db, originalProductParentId);
                
                    if (category.ParentId > 0)
                        await UpdateHasChildAsync(db, category.ParentId);
                
                    await UpdateHasChildAsync(db, category.Id);
                }
                else
                {
                    await UpdateHasChildAsync(db, category.Id);
                }
                
                transaction.Commit();
                return await GetProductCategoryAsync(category.Id);
            }
        }
        catch (System.Exception e)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Sets hasChild on one category to 1 when it has at least one child with status 10, else 0. It
    /// then runs the flat-hierarchy procedure for that category's parent, or for the category
    /// itself when it has none. A null db or non-positive id does nothing.
    /// </summary>
    private static async Task UpdateHasChildAsync(DbCentre db, long categoryId)
    {
        if (db == null)
            return;
        
        if (categoryId > 0)
        {
            await db.ExecuteAsync(
                "update productcategories set hasChild=IIF((select count(id) from productcategories p where p.parentId=productcategories.id and p.status=10)=0,0,1) where id=@CategoryId",
                new
                {
                    CategoryId = categoryId
                });

            var categoryParentId = await db.ExecuteScalarAsync<long>(
                "select parentId from ProductCategories where Id=@categoryId", new
                {
                    categoryId
                });
            
            var categoryIdForFlattening = categoryId;
            if (categoryParentId > 0)
                categoryIdForFlattening = categoryParentId;
             await db.ExecuteAsync("sp_CleanProductCategoryFlatHierarchy", new
                {
                    CategoryId = categoryIdForFlattening
                }, commandType : CommandType.StoredProcedure);
        }
    }

    public static async Task<bool> DeleteProductCategoryAsync(long categoryId)
    {
        if (categoryId > 0)
        {
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            try
            {
                // Soft delete: the category and every row listed under it in
                // ProductCategories_Flat get status Deleted, and the rows are kept.
                if (await db.ExecuteAsync(
                        "update productcategories set status=@Status where Id=@Id or Id in (select Id from ProductCategories_Flat where ParentId = @Id)", new
                        {
                            Status = EntityStatus.Deleted,
                            Id = categoryId
                        }) > 0)
                {
                    // The parent's hasChild is recomputed because the count only includes children
                    // with status 10, so the deleted one no longer counts.
                    var productParentId = await db.ExecuteScalarAsync<long>("select parentId from productCategories where id=@Id", new
                    {
                        Id = categoryId
                    });

                    if (productParentId > 0)
                    {
                        await UpdateHasChildAsync(db, productParentId);
                    }
                
                    transaction.Commit();
                    return true;
                }
                else
                {
                    // No row matched, so nothing changed; the transaction is rolled back and false
                    // is returned.
                    transaction.Rollback();
                }
            }
            catch (System.Exception e)
            {
                OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, e, e.Message);
                transaction.Rollback();
            }
        }

        return false;
    }
}

/*
 * Manages the links between products, or product variants, and file items used as product
 * pictures: writes go to the FileItems_ProductPictures table, and reads come from
 * vw_ProductPictures, db.ProductPictures or an Elasticsearch index. Each public write opens its
 * own DbCentre and transaction, runs one or more SQL statements, commits only once the steps it
 * checks have succeeded, and then normally queues a Reindex job for the product. Default pictures
 * are the shared concern: creating, updating, associating or dissociating a picture clears other
 * default flags in the same product or variant scope. Several of these paths then call
 * ResetProductDefaultPicturesAsync so that a scope left without a default gets one.
 * GetProductPicturesAsync asks the search index first and falls back to SQL, with BuildSearchQuery
 * producing both query forms from one filter object. Most writers return the fresh row through
 * GetProductPictureAsync after the commit.
 */
using Microsoft.Extensions.Logging;
using Nest;
using TorroZo.Common;
using TorroZo.Common.Products;
using TorroZo.Common.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Restme.Dapper;
using TorroZoStringExtensions = TorroZo.Restme.Utils.StringExtensions;

namespace TorroZo.Data.Products;

/// <summary>
/// All members are static and every public call creates its own DbCentre, so no connection or
/// transaction is shared between calls; ResetProductDefaultPicturesAsync is the only member that
/// accepts a caller's DbCentre.
/// </summary>
public class ProductPictureCommand
{
    /// <summary>
    /// Appends a picture after the product's highest sort order, can make it the default for its
    /// variant scope, can set the file item's status to 10, then commits and returns the row read
    /// back through GetProductPictureAsync. It returns null for non-positive ids and when the
    /// activation update touches no row. When the insert itself affects no row, nothing is
    /// committed, but the final lookup still runs.
    /// </summary>
    public static async Task<ProductPicture> CreateProductPictureAsync(long productId, long fileItemId,
        long productVariantId = 0, bool activateFileItem = true, bool isDefaultPicture = false,
        bool executeReindexJob = true)
    {
        // Both ids must be positive; productVariantId is not checked because 0 stands for a
        // product-level picture.
        if (productId <= 0 || fileItemId <= 0)
        {
            return null;
        }

        using DbCentre db = new DbCentre();
        // The insert and the updates that follow run inside this transaction and persist only once
        // the Commit below is reached.
        using var transaction = await db.GetDbTransactionAsync();
        /* CHECK FOR THE SORT ORDER VALUE FIRST */
        var latestSortOrder = await db.ProductPictures.FullQuery(
                "select max(sortOrder) from vw_ProductPictures where ProductId=@ProductId")
            .Params(new
            {
                FileItemId = fileItemId,
                ProductId = productId
            })
            .ExecuteScalarAsync<int>();


        // SortOrder is one above the highest value among all of the product's rows in the view,
        // whatever their variant; e.g. existing orders 1, 2 and 5 give the new picture 6.
        var newPic = new ProductPictureFileItemAssociation()
        {
            FileItemId = fileItemId,
            ProductId = productId,
            SortOrder = latestSortOrder + 1,
            ProductVariantId = productVariantId,
            IsDefaultPicture = isDefaultPicture
        };

        // rs is the affected-row count, and success needs at least one inserted row.
        int rs = await db.ProductPictureFileItems.Insert(newPic).ExecuteAsync();
        bool success = rs > 0;
        if (success && newPic.IsDefaultPicture)
        {
            
            // IF THIS WAS ADDED AS DEFAULT PICTURE THEN REVERT ALL OTHER PICTURES TO BE NOT DEFAULT PICTURES
            // DEFAULT PICTURES ARE MEANT FOR VARIANTS AS WELL 
            // AS A PRODUCT CAN HAVE MOST OF THE PICTURES REFERENCED ONLY TO THE VARIANTS
            try
            {
                // The flag is cleared only on other rows of the same product and the same variant
                // scope, with a NULL variant treated as 0, so a product-level default and each
                // variant's default are kept apart; e.g. adding file 7 as the default for variant
                // 3 leaves variant 5's default alone.
                await db.ProductPictures.FullQuery(
                        "Update FileItems_ProductPictures set isDefaultPicture=0 " +
                        " where productId=@ProductId " +
                        " and ISNULL(ProductVariantId,0)=@productVariantId " +
                        " and IsDefaultPicture=1 and FileItemId<>@fileItemId")
                    .Params(new
                    {
                        FileItemId = fileItemId,
                        ProductId = productId,
                        productVariantId
                    })
                    .ExecuteAsync();
            }
            catch (Exception e)
            {
                // A failure here is only logged. success stays true, so the insert is still
                // committed below.
                OeCore.LogError(e.Message);
            }
        }

        if (success)
        {
            if (activateFileItem)
            {
                // Sets the file item's status to 10. If no FileItems row has this id, success
                // turns false and the method returns null before committing, which discards the
                // insert.
                rs = await db.FileItems.FullQuery("Update FileItems set status=10 where Id=@FileItemId")
                    .Params(new
                    {
                        FileItemId = fileItemId,
                    })
                    .ExecuteAsync();
                success = rs > 0;
            }
 
            if (!success)
            {
                return null;
            }

            // Reached only when the insert succeeded and, if activation was requested, the file
            // item update also matched a row.
            transaction.Commit();
            
            if (executeReindexJob)
            {
                // The job is queued for the whole product id, not for the single picture.
                OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
            }
        }

        // Looks the row up again by product, file item and variant, where variant 0 matches rows
        // whose variant is NULL.
        return await GetProductPictureAsync(productId, fileItemId, productVariantId);
    }

    /// <summary>
    /// Picks one picture to represent a product and prefers a default picture. When
    /// attemptDifferentVariant is set, it first tries pictures outside the given variant, and the
    /// product-wide query is the fallback. Returns null when productId is not positive or nothing
    /// matches.
    /// </summary>
    public static async Task<ProductPicture> GetProductPreviewPictureAsync(long productId, long productVariantId = 0,
        long excludePictureFileItemId = 0, bool attemptDifferentVariant = false,
        bool excludeInactiveProductPictures = true)
    {
        ProductPicture pic = null;
        if (productId > 0)
        {
            using DbCentre db = new DbCentre();
            // The query is split into a head, a filter part and an ORDER BY tail so that the
            // variant condition can be spliced between the filters and the ordering.
            var startQuery = "select top 1 * from vw_ProductPictures where ";
            var query = " productId = @productId";
            // Default pictures sort first, so top 1 picks a default when one passes the filters;
            // among rows with equal flags the database decides the order.
            var endQuery = " order by IsDefaultPicture desc";
            var stringQuery = string.Empty;
            if (excludePictureFileItemId > 0)
            {
                query += " and fileItemId <> @excludePictureFileItemId";
            }

            if (excludeInactiveProductPictures)
            {
                // Drops pictures whose product status is not 10 or whose variant status is set and
                // not 10. Rows with no variant pass the variant check through ISNULL.
                query += " and ProductStatus = 10 and ISNULL(ProductVariantStatus,10)=10 ";
            }

            if (productVariantId > 0)
            {
                // The variant-specific attempt runs only when a variant id is given and
                // attemptDifferentVariant is true. It accepts rows that belong to another variant
                // or to none; e.g. for variant 4, rows with variant NULL, 2 or 9 qualify.
                if (attemptDifferentVariant)
                {
                    stringQuery = startQuery + query + " and ISNULL(ProductVariantId,0) <> @productVariantId " +
                                  endQuery;
                    pic = await db.ProductPictures
                        .FullQuery(stringQuery)
                        .Params(new
                        {
                            excludePictureFileItemId, productId,
                            productVariantId
                        })
                        .FetchAsync<ProductPicture>();
                }
            }

            // pic?.Id > 0 is false for null, so a miss, or no attempt at all, falls through to the
            // broader query.
            if (pic?.Id > 0)
            {
                return pic;
            }

            // The fallback has no variant condition, so it can return a picture of any variant,
            // including the one the first attempt avoided.
            stringQuery = startQuery + query + endQuery;

            pic = await db.ProductPictures
                .FullQuery(stringQuery)
                .Params(new
                {
                    excludePictureFileItemId,
                    productId,
                    productVariantId
                })
                .FetchAsync<ProductPicture>();
        }

        return pic;
    }

    /// <summary>
    /// Turns one ProductPictureSearchQuery into two matching forms: a SQL WHERE fragment with
    /// ParamInput for the database path, and a NEST query with a sort list for the search index
    /// path. Each filter appends to both forms, which keeps them in step, and
    /// GetProductPicturesAsync uses whichever source answers.
    /// </summary>
    private static TorroZoEntitySearchDbQuery<ProductPicture> BuildSearchQuery(
        ProductPictureSearchQuery filters)
    {
        // ParamInput holds every filter value under its property name, whether or not that
        // filter's condition is used, and the SQL fragments refer to these names.
        TorroZoEntitySearchDbQuery<ProductPicture> esQuerySearch = new TorroZoEntitySearchDbQuery<ProductPicture>()
        {
            Query = string.Empty,
            EsQueryDescriptor = new QueryContainerDescriptor<ProductPicture>(),
            EsQueryContainer = new QueryContainer(),
            EsQuerySorts = new List<ISort>(),
            ParamInput = new Dictionary<string, object>()
            {
                {nameof(ProductPictureSearchQuery.ProductId), filters.ProductId},
                {nameof(ProductPictureSearchQuery.ProductVariantId), filters.ProductVariantId},
                {nameof(ProductPictureSearchQuery.NameKeywords), filters.NameKeywords},
                {nameof(ProductPictureSearchQuery.ExcludeVariantAssignedPictures), filters.ExcludeVariantAssignedPictures},
                {nameof(ProductPictureSearchQuery.ExcludeInactiveProductPictures), filters.ExcludeInactiveProductPictures},
                {nameof(ProductPictureSearchQuery.IncludeOnlyVariantAssignedPictures), filters.IncludeOnlyVariantAssignedPictures},
                {nameof(ProductPictureSearchQuery.AssociatedFileItemId), filters.AssociatedFileItemId}
            }
        };

        // Searches the default index name that PlatformIndex resolves for ProductPicture.
        esQuerySearch.EsSearchDescriptor =
            new SearchDescriptor<ProductPicture>()
                .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(ProductPicture)));

        // Paging applies only with a non-negative page index and a positive size. From is the
        // zero-based hit offset, so PageIndex 2 with PageSize 20 skips 40 hits and returns up to
        // 20; otherwise the index's own default size applies.
        if (filters.PageIndex >= 0 && filters.PageSize > 0)
        {
            esQuerySearch.EsSearchDescriptor =
                esQuerySearch.EsSearchDescriptor.Size(filters.PageSize).From(filters.PageIndex * filters.PageSize);
        }

        // One anchor condition is always written: the product id when it is positive, otherwise
        // the associated file item. Every later SQL clause starts with "and", so it depends on
        // this first clause being present.
        if (filters.ProductId > 0)
        {
            esQuerySearch.Query += " ProductId=@ProductId";
            // Combining with &= joins clauses with AND, so every condition added to the container
            // has to match.
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor.Term(p => p.ProductId, filters.ProductId);
        }
        else
        {
            esQuerySearch.Query += " FileItemId = @associatedFileItemId";
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor.Term(p => p.FileItemId, filters.AssociatedFileItemId);
        }

        if (TorroZoStringExtensions.IsNotNullOrEmpty(filters.NameKeywords))
        {
            // SQL matches NameKeywords as a substring with LIKE, while the index runs a phrase
            // match on the analysed Name field.
            esQuerySearch.Query += " and name like '%' + @NameKeywords + '%'";
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                .MatchPhrase(q => q
                    .Field(p => p.Name)
                    .Query(filters.NameKeywords));
        }

        if (filters.ProductVariantId > 0)
        {
            if (filters.IncludeOnlyVariantAssignedPictures)
            {
                // Restricts the result to pictures assigned to exactly this variant.
                esQuerySearch.Query += " and ISNULL(ProductVariantId,0)=@ProductVariantId";
                esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                    .Term(p => p.ProductVariantId, filters.ProductVariantId);
            }
            else
            {
                // ISNULL(ProductVariantId,@ProductVariantId) lets rows without a variant satisfy
                // the equality, so product-level pictures come back alongside the variant's own.
                // The index side does the same by accepting 0 or the variant id; e.g. variant 8
                // matches 0 and 8.
                esQuerySearch.Query += " and ISNULL(ProductVariantId,@ProductVariantId)=@ProductVariantId";
                esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                    .Terms(t => t.Field(p => p.ProductVariantId).Terms(0, filters.ProductVariantId));
            }
        }

        if (filters.ExcludeVariantAssignedPictures)
        {
            // Keeps only product-level pictures. Combined with a variant filter, this narrows the
            // result to product-level rows or, with IncludeOnlyVariantAssignedPictures, to
            // nothing.
            esQuerySearch.Query += " and ISNULL(ProductVariantId,0)=0";
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                .Term(p => p.ProductVariantId, 0);
        }

        if (filters.ExcludeInactiveProductPictures)
        {
            esQuerySearch.Query += " and ProductStatus=10 and ISNULL(ProductVariantStatus,10)=10";
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                .Term(p => p.ProductStatus, EntityStatus.Active);
            // In the index, an unset variant status is matched through the enum's default value,
            // which mirrors the ISNULL in the SQL clause above.
            esQuerySearch.EsQueryContainer &= esQuerySearch.EsQueryDescriptor
                .Terms(t => t.Field(p => p.ProductVariantStatus)
                    .Terms(new EntityStatus[]
                    {
                        EntityStatus.Active, default
                    }));
        }

        // OrderBy and SortRequiredColumns list the same six columns in the same priority as the
        // index sorts added below, so both paths return rows in the same order.
        esQuerySearch.OrderBy =
            "ProductId desc, ProductVariantId desc, sortOrder asc, isDefaultPicture desc, CreatedOnUtc desc, fileItemId desc";
        esQuerySearch.SortRequiredColumns =
            "ProductId, ProductVariantId, SortOrder, IsDefaultPicture, CreatedOnUtc, FileItemId";
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "productId", Order = SortOrder.Descending});
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "productVariantId", Order = SortOrder.Descending});
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "sortOrder", Order = SortOrder.Ascending});
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "isDefaultPicture", Order = SortOrder.Descending});
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "createdOnUtc", Order = SortOrder.Descending});
        esQuerySearch.EsQuerySorts.Add(new FieldSort() {Field = "fileItemId", Order = SortOrder.Descending});
        // Each stored FieldSort is replayed onto the sort descriptor by its SortKey and direction,
        // in the order it was added.
        esQuerySearch.EsSearchDescriptor = esQuerySearch.EsSearchDescriptor
            .Query(q => esQuerySearch.EsQueryContainer)
            .Sort(ds =>
            {
                foreach (var iSort in esQuerySearch.EsQuerySorts)
                {
                    if (iSort.Order == SortOrder.Ascending)
                    {
                        ds.Ascending(iSort.SortKey);
                    }
                    else
                    {
                        ds.Descending(iSort.SortKey);
                    }
                }

                return ds;
            });
        return esQuerySearch;
    }

    /// <summary>
    /// Returns pictures for a product or for an associated file item. The search index answers
    /// first unless SkipCache is true, and SQL answers when the index is skipped, the response is
    /// invalid or no documents come back. An empty collection is returned when filters is null or
    /// neither id is positive.
    /// </summary>
    public static async Task<ProductPictureCollection> GetProductPicturesAsync(
        ProductPictureSearchQuery filters)
    {
        ProductPictureCollection result = new();
        // A lifted comparison with null is false, so a null filters object fails both tests.
        if (filters?.ProductId > 0 || filters?.AssociatedFileItemId > 0)
        {
            var query = BuildSearchQuery(filters);
            if (filters.SkipCache == false)
            {
                var esResults = await OeCore.Instance.Elastic.SearchAsync<ProductPicture>(query.EsSearchDescriptor);
                if (esResults.IsValid)
                {
                    // TotalRecordsCount is the index's total hit count, which can be larger than
                    // the page of documents added.
                    result.TotalRecordsCount = esResults.Total;
                    result.AddRange(esResults.Documents);
                    // With no documents the method falls through to SQL, and result is then
                    // replaced, so this TotalRecordsCount is not kept.
                    if (result?.Count() > 0)
                    {
                        return result;
                    }
                }
            }

            using DbCentre db = new DbCentre();
            // Paginated receives the page index, the page size and the shared OrderBy.
            // BuildSearchQuery always sets OrderBy, so the "sortOrder desc" fallback applies only
            // if that changes.
            result = await db.ProductPictures
                .Query(query.Query)
                .Params(query.ParamInput)
                .Paginated(filters.PageIndex, filters.PageSize,
                    !TorroZoStringExtensions.IsNullOrEmpty(query.OrderBy) ? query.OrderBy : "sortOrder desc")
                .FetchAsync<ProductPicture, ProductPictureCollection>();
            // REINDEX THE ASSOCIATIONS IF IT HAS BEEN MANUALLY DONE
            if (result?.Count > 0 && filters.SkipCache == false)
            {
                // Each distinct product in the SQL result is queued once; e.g. rows for products
                // 5, 5 and 9 queue two jobs.
                result
                    .GroupBy(c => c.ProductId)
                    .Select(c => c.Key)
                    .ToList()
                    .ForEach(prodId =>
                    {
                        OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, prodId);
                    });
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the Id of a default picture row for the product, narrowed to a variant when
    /// variantId is positive. It returns 0 when productId is not positive or no row matches. The
    /// conditions are a WHERE fragment, so they use db.ProductPictures column names such as status
    /// and variantId.
    /// </summary>
    public static async Task<long> GetDefaultPictureFileItemIdAsync(long productId, long variantId = 0)
    {
        if (productId <= 0)
        {
            return 0;
        }

        using DbCentre db = new DbCentre();

        var stringQuery = " productId = @productId and status=10";
        if (variantId > 0)
        {
            stringQuery += " and variantId = @variantId";
        }

        stringQuery += " and isDefaultPicture=1";
        var picItem = await db.ProductPictures.Query(stringQuery)
            .Params(new
            {
                productId,
                variantId,
            })
            .FetchAsync<ProductPicture>();
        // No matching row gives null, and the coalescing turns that into 0.
        return picItem?.Id ?? 0;
    }

    /// <summary>
    /// bool value to indicate if the default picture could be set or not of the given product
    /// of optional variant.
    /// If default picture is being set for product then product picture has to be associated to be default picture
    /// and all previous instances of default picture has to be removed and reassigned to the product photos
    /// </summary>
    /// <param name="productId"></param>
    /// <param name="fileItemId"></param>
    /// <param name="productVariantId"></param>
    /// <returns></returns>
    public static async Task<bool> SetDefaultPictureAsync1(long productId, long fileItemId, long productVariantId = 0)
    {
        if (productId <= 0 || fileItemId <= 0)
        {
            return false;
        }

        using DbCentre db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();

        // With a variant, the first update also matches a row whose variant is NULL. Its SET then
        // writes the variant id into that row, moving a product-level picture to the variant; with
        // variant 0, IIF writes NULL instead.
        var checkQuery = "ProductId=@ProductId and FileItemId=@FileItemId";
        if (productVariantId > 0)
        {
            checkQuery += "  and ISNULL(productVariantId,@productVariantId) = @productVariantId";
        }

        int rs = await db.ProductPictureFileItems
            .FullQuery("update FileItems_ProductPictures set isDefaultPicture=@IsDefaultPicture, " +
                       "productVariantId = IIF(@productVariantId=0,null,@productVariantId) " +
                       "where " + checkQuery)
            .Params(new
            {
                productId,
                fileItemId,
                isDefaultPicture = true,
                productVariantId,
            })
            .ExecuteAsync();
        // No updated row means the picture is not associated in that scope, and returning before
        // Commit discards the transaction.
        if (rs <= 0)
        {
            return false;
        }

        //SET ALL OTHER ASSOCIATIONS NOT TO CONSIDER AS DEFAUAULT PICTURE.
        checkQuery = "ProductId=@ProductId and FileItemId <> @FileItemId";
        // The second update clears isDefaultPicture on the scope's other rows and also rewrites
        // their variant id through the same IIF.
        if (productVariantId > 0)
        {
            checkQuery += "  and ProductVariantId = @productVariantId";
        }
        else
        {
            checkQuery += " and ISNULL(ProductVariantId,0) = 0";
        }

        rs = await db.ProductPictureFileItems
            .FullQuery("update FileItems_ProductPictures set isDefaultPicture=@IsDefaultPicture, " +
                       "productVariantId = IIF(@productVariantId=0,null,@productVariantId) " +
                       "where " + checkQuery)
            .Params(new
            {
                productId,
                fileItemId,
                isDefaultPicture = false,
                productVariantId,
            })
            .ExecuteAsync();
        // Only a negative count is rejected, because finding no other rows to clear is a normal
        // outcome.
        if (rs < 0)
        {
            return false;
        }

        transaction.Commit();
        OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
        return true;
    }

    /// <summary>
    /// Makes one existing association the default for its scope and clears the flag on every other
    /// row in that same scope. The scope is product-level (ProductVariantId IS NULL) when
    /// productVariantId is 0, and the given variant otherwise. Unlike SetDefaultPictureAsync1, it
    /// never rewrites ProductVariantId.
    /// </summary>
    public static async Task<bool> SetDefaultPictureAsync(long productId, long fileItemId, long productVariantId = 0)
    {
        if (productId <= 0 || fileItemId <= 0)
        {
            return false;
        }

        using DbCentre db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();

        var checkQuery = "ProductId=@ProductId and FileItemId=@FileItemId";
        if (productVariantId > 0)
        {
            checkQuery += "  and productVariantId = @productVariantId";
        }
        else
        {
            checkQuery += " and ProductVariantId is null";
        }

        int rs = await db.ProductPictureFileItems
            .FullQuery("update FileItems_ProductPictures set isDefaultPicture=@IsDefaultPicture where " + checkQuery)
            .Params(new
            {
                productId,
                fileItemId,
                isDefaultPicture = true,
                productVariantId,
            })
            .ExecuteAsync();
        // Returns false when the picture is not associated in that exact scope; e.g. file 12
        // linked only to variant 3 cannot become the product-level default.
        if (rs <= 0)
        {
            return false;
        }

        //SET ALL OTHER ASSOCIATIONS NOT TO CONSIDER AS DEFAUAULT PICTURE.
        checkQuery = "ProductId=@ProductId and FileItemId <> @FileItemId";
        if (productVariantId > 0)
        {
            checkQuery += "  and ProductVariantId = @productVariantId";
        }
        else
        {
            checkQuery += " and ProductVariantId is null";
        }

        // The number of cleared rows is not checked, since zero is expected when the scope has no
        // other picture.
        await db.ProductPictureFileItems
            .FullQuery("update FileItems_ProductPictures set isDefaultPicture=@IsDefaultPicture where " + checkQuery)
            .Params(new
            {
                productId,
                fileItemId,
                isDefaultPicture = false,
                productVariantId,
            })
            .ExecuteAsync();

        transaction.Commit();
        OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
        return true;
    }

    /// <summary>
    /// Writes the picture's variant, sort order and default flag onto the association rows of this
    /// product and file item. When the picture is the default, it clears other defaults in the same
    /// scope, then lets ResetProductDefaultPicturesAsync fill any scope left without one. Returns
    /// the reread row, or null on bad input or any failed step.
    /// </summary>
    public static async Task<ProductPicture> UpdateProductPictureAsync(ProductPicture picture)
    {
        // The negated lifted comparison also rejects a null picture, because null > 0 is false.
        if (!(picture?.FileItemId > 0) || picture.ProductId <= 0)
        {
            return null;
        }

        using DbCentre db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();

        var updateAssociation = new ProductPictureFileItemAssociation()
        {
            FileItemId = picture.FileItemId,
            ProductId = picture.ProductId,
            ProductVariantId = picture.ProductVariantId,
            SortOrder = picture.SortOrder,
            IsDefaultPicture = picture.IsDefaultPicture
        };
        // success needs at least one matched row. A picture that is not yet associated is not
        // inserted here, so the method returns null for it.
        var success = await db.ProductPictureFileItems
                          .Update(updateAssociation, " FileItemId = @FileItemId and ProductId=@ProductId")
                          .ExecuteAsync() > 0;
        if (updateAssociation.IsDefaultPicture)
        {
            // >= 0 accepts clearing no rows. The ISNULL form treats NULL-variant rows as part of
            // the new variant's scope, so for variant 3 a product-level default is cleared too;
            // for variant 0, rows with NULL or 0 are cleared.
            success = await db.ProductPictureFileItems.FullQuery("update FileItems_ProductPictures " +
                                                                 "set isDefaultPicture = 0 " +
                                                                 "where isDefaultPicture = 1 " +
                                                                 "and productId = @productId " +
                                                                 "and ISNULL(ProductVariantId,@productVariantId) = @productVariantId " +
                                                                 "and fileItemId <> @fileItemId")
                          .Params(new
                          {
                              updateAssociation.ProductId,
                              updateAssociation.ProductVariantId,
                              updateAssociation.FileItemId
                          })
                          .ExecuteAsync() >= 0;
        }

        // Passes this method's DbCentre, so the repair reads and writes through the same instance
        // as the updates above.
        success = success && await ResetProductDefaultPicturesAsync(picture.ProductId, db);
        if (!success)
        {
            return null;
        }

        transaction.Commit();
        OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, picture.ProductId);


        return await GetProductPictureAsync(picture.ProductId, picture.FileItemId, picture.ProductVariantId);
    }

    /// <summary>
    /// Links a file item to a variant. It updates the row for that exact product, variant and file,
    /// or inserts one when no row matched. An inserted row becomes the default only when the
    /// variant has no other default, whatever isDefaultPicture says. Returns the reread row, or
    /// null on bad ids or a failed step.
    /// </summary>
    public static async Task<ProductPicture> AssociateProductVariantPicture(long fileItemId, long productId,
        long variantId, int sortOrder, bool isDefaultPicture = false)
    {
        // All three ids must be positive, so no product-level association is made here.
        if (productId > 0 && variantId > 0 && fileItemId > 0)
        {
            using DbCentre db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var updateAssociation = new ProductPictureFileItemAssociation()
            {
                FileItemId = fileItemId,
                ProductId = productId,
                ProductVariantId = variantId,
                SortOrder = sortOrder,
                IsDefaultPicture = isDefaultPicture
            };
            var success = await db.ProductPictureFileItems
                              .Update(updateAssociation, " FileItemId = @fileItemId and ProductId=@productId " +
                                                         "and ProductVariantId = @variantId")
                              .AddParams(new
                              {
                                  productId,
                                  variantId,
                                  fileItemId
                              })
                              .ExecuteAsync() > 0;
            if (!success)
            {
                // VERIFY IF THE ASSOCIATION IS SET TO BE DEFAULT PICTURE FOR THIS VARIANT
                var existingPic = await db.ProductPictureFileItems
                    .Query(
                        "productId = @productId and ProductVariantId = @variantId and isDefaultPicture = 1 and fileItemId <> @fileItemId",
                        null, null, null)
                    .Params(new
                    {
                        productId,
                        variantId,
                        updateAssociation.FileItemId
                    })
                    .FetchAsync<ProductPicture>();
                // Example: if file 20 is already the default for variant 3, a new row for file 21
                // goes in with the flag false; if the variant has no default, the new row is
                // inserted as the default.
                updateAssociation.IsDefaultPicture = !(existingPic?.FileItemId > 0);
                success = await db.ProductPictureFileItems.Insert(updateAssociation)
                              .ExecuteAsync() > 0;
            }

            if (success && updateAssociation.IsDefaultPicture)
            {
                // >= 0 tolerates having nothing to clear. The ISNULL form also clears a
                // product-level default, because NULL-variant rows compare equal to the variant
                // id.
                success = await db.ProductPictureFileItems.FullQuery("update FileItems_ProductPictures " +
                                                                     "set isDefaultPicture = 0 " +
                                                                     "where isDefaultPicture = 1 " +
                                                                     "and productId = @productId " +
                                                                     "and ISNULL(ProductVariantId,@productVariantId) = @productVariantId " +
                                                                     "and fileItemId <> @fileItemId")
                              .Params(new
                              {
                                  updateAssociation.ProductId,
                                  updateAssociation.ProductVariantId,
                                  updateAssociation.FileItemId
                              })
                              .ExecuteAsync() >= 0;
            }

            // Afterwards, any active variant that still lacks a default gets one of its rows
            // flagged.
            success = success && await ResetProductDefaultPicturesAsync(productId, db);
            if (!success)
            {
                return null;
            }

            transaction.Commit();
            OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
            return await GetProductPictureAsync(productId, fileItemId, variantId);
        }

        return null;
    }

    /// <summary>
    /// Removes one variant association. If that row was the variant's default, the variant's
    /// remaining picture with the lowest SortOrder takes over. Returns false for non-positive ids,
    /// for a missing association, or when a step fails.
    /// </summary>
    public static async Task<bool> DissociateProductPictureAsync(long fileItemId, long productId, long variantId)
    {
        if (productId > 0 && variantId > 0 && fileItemId > 0)
        {
            using DbCentre db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var association = await db.ProductPictureFileItems.Query(
                    "FileItemId = @fileItemId and ProductId=@productId and ProductVariantId = @variantId", null, null,
                    null)
                .Params(new
                {
                    productId,
                    variantId,
                    fileItemId
                })
                .FetchAsync<ProductPictureFileItemAssociation>();
            // The row is loaded before the delete so that its default flag is still known
            // afterwards.
            if (association?.FileItemId > 0)
            {
                var rsp = await db.ProductPictureFileItems.FullQuery("delete from FileItems_ProductPictures" +
                                                                     " where FileItemId = @fileItemId" +
                                                                     " and ProductId=@productId" +
                                                                     " and ProductVariantId = @variantId")
                    .Params(new
                    {
                        productId,
                        variantId,
                        fileItemId
                    })
                    .ExecuteAsync();
                var success = rsp > 0;
                if (association.IsDefaultPicture)
                {
                    // SYNC DEFAULT PICTURE AS A SAFETY CHECK
                    var pics = await db.ProductPictureFileItems.Query(
                            "FileItemId <> @fileItemId and ProductId=@productId and ProductVariantId = @variantId",
                            null, null, null)
                        .Params(new
                        {
                            productId,
                            variantId,
                            fileItemId
                        })
                        .FetchAsync<ProductPictureFileItemAssociationCollection>();
                    if (pics?.Count > 0)
                    {
                        // The lowest SortOrder wins; e.g. remaining orders 4, 2 and 9 pick the row
                        // with 2. Ties keep the fetched order, because LINQ OrderBy is stable.
                        var picDefault = pics.OrderBy(item => item.SortOrder).FirstOrDefault();
                        picDefault.IsDefaultPicture = true;
                        // Only the IsDefaultPicture column is listed for this update, and the
                        // result is combined with the delete's success.
                        success = success && await db.ProductPictureFileItems
                                      .Update(picDefault
                                          , "FileItemId = @fileItemId" +
                                            " and ProductId=@productId" +
                                            " and ProductVariantId = @variantId",
                                          new[] {nameof(ProductPicture.IsDefaultPicture)
                                          },
                                          null)
                                      .AddParams(new
                                      {
                                          productId,
                                          variantId,
                                          picDefault.FileItemId
                                      })
                                      .ExecuteAsync() > 0;
                    }
                }

                // Runs even when the deleted row was not the default, and checks every active
                // variant of the product.
                success = success && await ResetProductDefaultPicturesAsync(productId, db);
                if (!success)
                {
                    return false;
                }

                transaction.Commit();
                OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Makes sure each active variant (status 10) that has pictures has a default, picking the
    /// first fetched row for that variant. When there are no active variants and no row is default,
    /// it makes the lowest-SortOrder picture the default. Uses existingDb when one is given, and
    /// otherwise the local DbCentre. Returns false only when an update reports a negative count.
    /// </summary>
    private static async Task<bool> ResetProductDefaultPicturesAsync(long productId, DbCentre existingDb = null)
    {
        using DbCentre newDb = new DbCentre();
        using var trans = await newDb.GetDbTransactionAsync();
        // existingDb lets a caller keep these reads and updates inside its own open transaction.
        var db = existingDb ?? newDb;
        var variations = await db.ProductVariants.Query(
            "productId = @productId and status = 10")
            .Params(new
            {
                productId,
            })
            .FetchAsync<ProductVariantCollection>();
        var picItems = await db.ProductPictureFileItems.Query("ProductId = @productId ", null, null, null)
            .Params(new
            {
                productId
            })
            .FetchAsync<ProductPictureFileItemAssociationCollection>();
        var success = true;
        if (picItems?.Count > 0)
        {
            // When the product has active variants, only variant scopes are repaired, and the
            // method returns without looking at product-level defaults.
            if (variations?.Count > 0)
            {
                foreach (var variant in variations)
                {
                    // FIND IF ANY ASSOCIATION EXISTS FOR THIS VARIANT
                    var picDefault =
                        picItems.FirstOrDefault(item => item.ProductVariantId == variant.Id && item.IsDefaultPicture);
                    // A variant that already has a default is left alone, and a variant with no
                    // pictures is skipped because both lookups return null.
                    if (picDefault?.FileItemId > 0)
                    {
                        continue;
                    }

                    // Otherwise the first association fetched for the variant becomes its default,
                    // with no SortOrder ordering applied here.
                    picDefault = picItems.FirstOrDefault(item => item.ProductVariantId == variant.Id);
                    if (picDefault?.FileItemId > 0 && !picDefault.IsDefaultPicture)
                    {
                        picDefault.IsDefaultPicture = true;
                        // Writes IsDefaultPicture and SortOrder on the matched row, passing the
                        // row's own values as parameters.
                        success = success && await db.ProductPictureFileItems.Update(picDefault,
                                "ProductId = @productId" +
                                " and ProductVariantId = @productVariantId and FileItemId = @FileItemId",
                                new[]
                                {
                                    nameof(ProductPicture.IsDefaultPicture),
                                    nameof(ProductPicture.SortOrder)
                                },
                                null)
                            .Params(new
                            {
                                picDefault.ProductId,
                                picDefault.ProductVariantId,
                                picDefault.FileItemId,
                                picDefault.SortOrder,
                                picDefault.IsDefaultPicture
                            })
                            .ExecuteAsync() >= 0;
                    }
                }

                return success;
            }

            // With no active variants, any existing default counts, in any scope; e.g. a default
            // still set on an inactive variant's row satisfies this check.
            var existingDef = picItems.FirstOrDefault(item => item.IsDefaultPicture);
            if (existingDef?.Id > 0)
            {
                return true;
            }

            // picItems has at least one item on this path, so def is not null; the row with the
            // lowest SortOrder becomes the default.
            var def = picItems.OrderBy(item => item.SortOrder).FirstOrDefault();
            def.IsDefaultPicture = true;
            // The condition uses only ProductId and FileItemId, so every row of that product and
            // file item matches, whatever its variant.
            success = success && await db.ProductPictureFileItems.Update(def,
                    "ProductId = @productId and FileItemId = @FileItemId",
                    null,
                    null)
                .ExecuteAsync() >= 0;
        }

        return success;
    }

    /// <summary>
    /// Updates a batch of associations in one transaction. Each row is written with its default
    /// flag cleared, unless its scope has no default picture with status 10, in which case that
    /// picture becomes the scope's default. Returns null on empty input or at the first failed
    /// picture; otherwise it returns the reread rows and queues one reindex per distinct product.
    /// </summary>
    public static async Task<ProductPictureCollection> UpdateProductPicturesAsync(ProductPicture[] pictures)
    {
        if (!(pictures?.Length > 0))
        {
            return null;
        }

        using DbCentre db = new DbCentre();
        // SYNC UP THE DEFAULT PICTURE DEPENDING UPON THE 
        // ASSOCIATIONS
        // step 1 : determine the default picture to be set
        // step 2 : sync all the other default pictures to false
        // step3 : sync the required pictures with appropriate default setting
        var updatedProductPictures = new Dictionary<long, List<long>>();
        using var transaction = await db.GetDbTransactionAsync();
        foreach (var picture in pictures)
        {
            var updateAssociation = new ProductPictureFileItemAssociation()
            {
                FileItemId = picture.FileItemId,
                ProductId = picture.ProductId,
                ProductVariantId = picture.ProductVariantId,
                SortOrder = picture.SortOrder,
                IsDefaultPicture = false // we will reset the default picture in case of any issues
            };
            // manage the grouping for batch reindexing
            var prodGrp = updatedProductPictures
                .FirstOrDefault(item => item.Key == picture.ProductId)
                .Value;
            // Any non-null list has Count >= 0, so this only tests whether the product already has
            // an entry. On a dictionary, FirstOrDefault returns a default pair with a null Value
            // when the key is missing.
            if (prodGrp is {Count: >= 0})
            {
                prodGrp.Add(picture.ProductVariantId);
            }
            else
            {
                // Variant ids are collected per product, but only the dictionary keys are read
                // later, for reindexing.
                prodGrp = new List<long> {picture.ProductVariantId};
                updatedProductPictures.Add(picture.ProductId, prodGrp);
            }

            //CHECK FOR ANY EXISTING DEFAULT PICTURE
            var defaultPic = await db.ProductPictures.Query(" ProductId=@ProductId" +
                                                            " and ISNULL(ProductVariantId,0)=@ProductVariantId" +
                                                            " and IsDefaultPicture=1" +
                                                            " and Status=10",
                    null, null, null)
                .Params(new
                {
                    FileItemId = picture.FileItemId,
                    productVariantId = picture.ProductVariantId,
                    ProductId = picture.ProductId
                })
                .FetchAsync<ProductPicture>();
            // Example: if variant 6 of product 2 has no default row with status 10, this picture
            // becomes its default; if one exists, this row is written as non-default.
            if (defaultPic == null)
            {
                updateAssociation.IsDefaultPicture = true;
            }

            var success = true;
            if (updateAssociation.IsDefaultPicture)
            {
                // Before the row is made the default, the flag is cleared on every association of
                // this file item with this product. Because success needs at least one row, a file
                // item not yet associated stops the batch.
                success = await db.ProductPictures
                                  .FullQuery("Update FileItems_ProductPictures set IsDefaultPicture=0" +
                                             " where FileItemId=@fileItemId and ProductId=@productId")
                                  .Params(new
                                  {
                                      FileItemId = picture.FileItemId,
                                      ProductId = picture.ProductId
                                  })
                                  .ExecuteAsync()
                              > 0;
            }

            if (success)
            {
                // The full association, including variant id and SortOrder, is then written to
                // every row for this product and file item.
                success = await db.ProductPictureFileItems
                                  .Update(updateAssociation, " FileItemId = @FileItemId and ProductId=@ProductId")
                                  .ExecuteAsync() > 0;
            }

            // Returning before Commit also discards the pictures already processed earlier in the
            // batch.
            if (!success)
            {
                return null;
            }

            if (defaultPic?.Id > 0 && updateAssociation.IsDefaultPicture)
            {
                if (defaultPic.ProductId != updateAssociation.ProductId ||
                    defaultPic.ProductVariantId != updateAssociation.ProductVariantId)
                {
                    defaultPic.IsDefaultPicture = false;
                    await PlatformIndex.IndexItAsync<ProductPicture>(defaultPic);
                }
            }
        }

        // Every picture in the batch commits together, and only after all of them succeeded.
        transaction.Commit();
        // The ids are joined into two IN lists, so the reread returns any row whose file item and
        // product each appear somewhere in the batch, not only the exact pairs; e.g. the pairs
        // (file 1, product 5) and (file 2, product 6) also match (file 1, product 6).
        var updatedPictures = await db.ProductPictures.Query(
                $"FileItemId in ({string.Join(",", pictures.Select(item => item.FileItemId))}) " +
                $"and ProductId in ({string.Join(",", pictures.Select(item => item.ProductId))})")
            .FetchAsync<ProductPictureCollection>();
        // reindex the products
        var reindexedProductIds = new List<long>();
        // Queues one reindex job for each product that appears in the batch.
        foreach (var productId in updatedProductPictures.Keys)
        {
            if (!reindexedProductIds.Contains(productId))
            {
                reindexedProductIds.Add(productId);
                OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
            }
            //Queue the product for reindexing
        }

        return updatedPictures;
    }

    /// <summary>
    /// Removes a picture from a product and throws for a default picture instead of removing it.
    /// When the file item appears in more than one view row, only this product's association rows
    /// are deleted; otherwise the association stays and the file item's status is set to
    /// EntityStatus.Deleted. Returns false for bad ids, an unknown association or a failed write.
    /// </summary>
    public static async Task<bool> DeleteProductPictureAsync(long productId, long fileItemId)
    {
        if (productId <= 0 || fileItemId <= 0)
        {
            return false;
        }

        using DbCentre db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var picItem = await db.ProductPictures.Query("fileItemId = @fileItemId and productId=@productId")
            .Params(new
            {
                FileItemId = fileItemId,
                ProductId = productId
            })
            .FetchAsync<ProductPicture>();
        // Both ids are compared again, so a null or non-matching fetch counts as not found.
        if (picItem?.FileItemId == fileItemId && picItem?.ProductId == productId)
        {
            if (picItem.IsDefaultPicture)
            {
                // Throws instead of returning false, and the transaction is left uncommitted.
                throw new TorroZoDbException("Cannot delete a default product picture.",
                    OeCore.Presets.LogEventIds.General.BusinessLogicCustomErrorId,
                    OeCore.Presets.LogEventIds.General.BusinessLogicCustomErrorName);
            }

            //CHECK IF THERE IS MORE THAN 1 ASSOCIATION FOR THIS STORAGE ITEM
            //THEN REMOVE ONLY THE ASSOCIATION
            //OTHERWISE MARK IT A WASTE STOCK
            bool success;
            // Counts view rows for the file item across all products and variants; e.g. a file
            // used by product 5 and by one variant of product 8 counts 2, so only product 5's rows
            // are deleted.
            if (await db.ProductPictures
                    .FullQuery(" select count(fileItemId) from vw_ProductPictures where fileItemId=@FileItemId")
                    .Params(new
                    {
                        FileItemId = fileItemId
                    })
                    .ExecuteScalarAsync<int>()
                > 1)
            {
                success = await db.ProductPictureFileItems
                                  .Delete(
                                      " ProductId=@ProductId and FileItemId=@FileItemId"
                                      , null)
                                  .Params(new
                                  {
                                      FileItemId = fileItemId,
                                      ProductId = productId
                                  })
                                  .ExecuteAsync()
                              > 0;
            }
            else
            {
                // With a single use, the association row stays and only the file item's Status
                // column is set, through a column-to-parameter map that names the EntityStatus
                // parameter.
                success = await db.FileItems
                                  .Update(new Dictionary<string, string>
                                      {
                                          {nameof(TorroZo.Common.Storage.FileItem.Status), nameof(EntityStatus)}
                                      }, "Id=@FileItemId",
                                      new
                                      {
                                          EntityStatus = EntityStatus.Deleted,
                                          FileItemId = fileItemId
                                      })
                                  .ExecuteAsync()
                              > 0;
            }

            if (!success)
            {
                return false;
            }

            transaction.Commit();
            if (picItem != null)
            {
                OeCore.Instance.QueueJob<Product>(JobQueueType.Reindex, productId);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the picture for one product, file item and variant scope, where variant 0 matches a
    /// NULL variant, and returns null when fileItemId is not positive. productId is not
    /// range-checked here.
    /// </summary>
    public static async Task<ProductPicture> GetProductPictureAsync(long productId, long fileItemId,
        long productVariantId = 0)
    {
        if (fileItemId <= 0)
        {
            return null;
        }

        using DbCentre db = new DbCentre();
        // When several rows match, the sort puts the lowest SortOrder first.
        return await db.ProductPictures.Query(
                "ProductId = @ProductId and FileItemId = @FileItemId and ISNULL(ProductVariantId,0)=@ProductVariantId",
                "sortOrder asc")
            .Params(new
            {
                ProductId = productId,
                FileItemId = fileItemId,
                ProductVariantId = productVariantId
            })
            .FetchAsync<ProductPicture>();
    }
}

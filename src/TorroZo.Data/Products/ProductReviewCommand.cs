/*
 * Creates, updates and lists product reviews through DbCentre's ProductReviews table. Create and
 * update reject unusable input by returning null, run the write inside a transaction, and commit
 * only when the write returns a positive result. They then reread the stored row through the
 * private GetReviewAsync, so callers get what the database holds. GetReviewsAsync builds a filter
 * for one product from whichever optional criteria are set and returns a newest-first page.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Products;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Products;

public static class ProductReviewCommand
{
    /// <summary>
    /// Returns null if the review already has an Id or lacks a product, reviewer or stars; the
    /// positive insert result is used as the new review's Id for the reread.
    /// </summary>
    public static async Task<ProductReview> CreateNewReviewAsync(ProductReview review)
    {
        if (!(review?.ProductId > 0) || review.ReviewedByUserId <= 0 || review.Stars <= 0 || review.Id > 0)
            return null;
        using (var db = new DbCentre())
        {
            using (var transaction = await db.GetDbTransactionAsync())
            {
                var response = await db.ProductReviews.Insert(review).ExecuteInsertAsync();
                if (response <= 0)
                    return null;
                transaction.Commit();
                return await GetReviewAsync(reviewId: response);
            }
        }
    }   
    
    /// <summary>
    /// Needs an existing Id plus product, reviewer and stars, and matches the row by Id alone; a
    /// result of zero or less returns null without committing.
    /// </summary>
    public static async Task<ProductReview> UpdateReviewAsync(ProductReview review)
    {
        if (!(review?.Id > 0) || review.ProductId <= 0 || review.ReviewedByUserId <= 0 || review.Stars <= 0)
            return null;
        using (var db = new DbCentre())
        {
            using (var transaction = await db.GetDbTransactionAsync())
            {
                var response = await db.ProductReviews.Update(review, "Id = @Id").ExecuteAsync();
                if (response <= 0)
                    return null;
                transaction.Commit();
                return await GetReviewAsync(reviewId: review.Id);
            }
        }
    }

    /// <summary>
    /// Opens its own DbCentre, so when create or update call it, the read happens after their
    /// commit rather than inside the transaction.
    /// </summary>
    private static async Task<ProductReview> GetReviewAsync(long reviewId)
    {
        if (reviewId <= 0)
            return null;
        using (var db = new DbCentre())
        {
            return await db.ProductReviews.Query("Id = @Id").Params(new { Id = reviewId }).FetchAsync();
        }
    }

    public static async Task<ProductReviewCollection> GetReviewsAsync(long productId, int pageIndex = 0, int pageSize = 0,
        long siteId = 0, long salesChannelId = 0, long reviewerUserId = 0,
        DateTime reviewedOnUtcFrom = new DateTime(), DateTime reviewedOnUtcTo = new DateTime())
    {
        // Returns an empty collection, not null, when productId is not positive.
        if (productId <= 0)
            return new ProductReviewCollection();
        using (var db = new DbCentre())
        {
            // Each criterion is appended only when set, while the parameter object always carries
            // every value; siteId 5 alone gives ProductId = @ProductId and SiteId = @SiteId.
            var filter = "ProductId = @ProductId ";
            if (siteId > 0)
                filter += " and SiteId = @SiteId";
            if (salesChannelId > 0)
                filter += " and SalesChannelId = @SalesChannelId";
            if (reviewerUserId > 0)
                filter += " and ReviewedByUserId=@ReviewerUserId";
            // The date bounds are inclusive and are applied only when IsValidSqlDateTime accepts
            // them.
            if (reviewedOnUtcFrom.IsValidSqlDateTime())
                filter += " and ReviewedOnUtc>=@ReviewedOnUtcFrom";
            if (reviewedOnUtcTo.IsValidSqlDateTime())
                filter += " and ReviewedOnUtc<=@ReviewedOnUtcTo";

            return await db.ProductReviews
                .Query(filter)
                .Params(new
                {
                    ProductId = productId,
                    SiteId = siteId,
                    SalesChannelId = salesChannelId,
                    ReviewerUserId = reviewerUserId,
                    ReviewedOnUtcFrom = reviewedOnUtcFrom,
                    ReviewedOnUtcTo = reviewedOnUtcTo
                })
                .Paginated(pageIndex: pageIndex, pageSize: pageSize, orderBy: "ReviewedOnUtc desc")
                .FetchAsync<ProductReviewCollection>();
        }
    }
}

/*
 * Checks product reviews for a random product id. Two reviews are listed with the later
 * ReviewedOnUtc first, and one of them is updated. A further review from user 7 without stars or a
 * date is refused.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductReviewCommandTests
{
    [Fact]
    public async Task Reviews_are_created_listed_newest_first_and_updated()
    {
        var product = Make.Account();
        var old = await ProductReviewCommand.CreateNewReviewAsync(new ProductReview
            { ProductId = product, ReviewedByUserId = 7, Stars = 3, ReviewedOnUtc = new DateTime(2024, 1, 1) });
        var last = await ProductReviewCommand.CreateNewReviewAsync(new ProductReview
            { ProductId = product, ReviewedByUserId = 8, Stars = 5, ReviewedOnUtc = new DateTime(2024, 2, 1) });

        Assert.Equal([last.Id, old.Id], (await ProductReviewCommand.GetReviewsAsync(product)).Select(r => r.Id));
        old.Stars = 4;
        Assert.Equal(4, (await ProductReviewCommand.UpdateReviewAsync(old)).Stars);
        // User 7 has already reviewed this product, and this review has neither stars nor a date.
        Assert.Null(await ProductReviewCommand.CreateNewReviewAsync(new ProductReview { ProductId = product, ReviewedByUserId = 7 }));
    }
}

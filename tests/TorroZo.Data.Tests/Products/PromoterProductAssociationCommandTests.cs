/*
 * Checks the life cycle of a promoter association. Promoting a product to a channel creates one
 * pending association. Approving it marks it imported, and disapproving returns it to pending.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class PromoterProductAssociationCommandTests
{
    [Fact]
    public async Task A_promoted_product_is_approved_once_into_the_channel_account_and_disapproved()
    {
        var account = Make.Account();
        // The shared helper returns a product together with the channel that the next call
        // promotes it into.
        var (product, channel) = await ProductSourcingCommandTests.PromotedProduct(account);
        Assert.True(await ProductCommand.TorroZoPromoterAsync(account, [product.Id], channel));
        // skipCache makes the read see the association just written rather than a cached copy of
        // the product.
        var promoted = await ProductCommand.GetProductAsync(product.Id, skipCache: true);
        var association = Assert.Single(promoted.PromoterProductAssociations);
        Assert.Equal(PromoterProductApprovalStatus.PENDING, association.ApprovalStatus);

        // A freshly made account, not the promoting one, does the import.
        var param = new ProductSourcingImportParam
            { ProductId = product.Id, AccountId = Make.Account(), ProductCategoryId = 3, TaxCategoryId = 4 };
        Assert.True(await PromoterProductAssociationCommand.ApproveAsync(association, param));
        association = Assert.Single((await ProductCommand.GetProductAsync(product.Id, skipCache: true)).PromoterProductAssociations);
        Assert.Equal(PromoterProductApprovalStatus.IMPORTED, association.ApprovalStatus);
        // Approving an association that is already imported returns false, so approval takes
        // effect only once.
        Assert.False(await PromoterProductAssociationCommand.ApproveAsync(association, param));

        Assert.True(await PromoterProductAssociationCommand.DisapproveAsync(association.Id));
        Assert.Equal(PromoterProductApprovalStatus.PENDING,
            (await ProductCommand.GetProductAsync(product.Id, skipCache: true)).PromoterProductAssociations[0].ApprovalStatus);
    }
}

/*
 * Builds a two-level category tree for one account. It checks that a listing returns the direct
 * children of the given parent and that renaming works. It also checks that deleting the parent
 * leaves no active child, and that a create reusing an existing id is refused.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductCategoryCommandTests
{
    [Fact]
    public async Task Categories_are_created_listed_under_their_parent_renamed_and_deleted_with_their_children()
    {
        var account = Make.Account();
        var men = await ProductCategoryCommand.CreateProductCategoryAsync(new ProductCategory { AccountId = account, Name = "Men" });
        var shirts = await ProductCategoryCommand.CreateProductCategoryAsync(new ProductCategory
            { AccountId = account, Name = "Shirts", ParentId = men.Id });

        // With no parent given, only the top-level Men comes back, not its child Shirts.
        Assert.Equal([men.Id], (await ProductCategoryCommand.GetProductCategoriesAsync(account)).Select(c => c.Id));
        Assert.Equal([shirts.Id],
            (await ProductCategoryCommand.GetProductCategoriesAsync(account, men.Id)).Select(c => c.Id));
        shirts.Name = "Tops";
        Assert.Equal("Tops", (await ProductCategoryCommand.UpdateProductCategoryAsync(shirts)).Name);

        Assert.True(await ProductCategoryCommand.DeleteProductCategoryAsync(men.Id));
        // Asks for active children of the deleted Men and expects none, as the test name says
        // children go with their parent.
        Assert.Empty(await ProductCategoryCommand.GetProductCategoriesAsync(account, men.Id, categoryStatus: EntityStatus.Active));
        Assert.Null(await ProductCategoryCommand.CreateProductCategoryAsync(new ProductCategory { Id = men.Id }));
    }
}

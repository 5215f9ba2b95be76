using TorroZo.Common.Products;
using TorroZo.Common.Storage;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductPictureCommandTests
{
    /// <summary>
    /// Each picture needs a file item row to point at.
    /// </summary>
    private static async Task<long> File(string name)
    {
        using var db = new DbCentre();
        return await db.FileItems.Insert(new FileItem { Name = name }).ExecuteInsertAsync();
    }

    [Fact]
    public async Task Pictures_are_added_listed_the_default_moved_both_ways_and_one_deleted()
    {
        var product = await Make.Product(Make.Account());
        var front = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("front"), isDefaultPicture: true);
        var back = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("back"));
        var query = new ProductPictureSearchQuery { ProductId = product.Id, SkipCache = true };
        // Pictures are listed in the order they were added.
        Assert.Equal([front.Id, back.Id], (await ProductPictureCommand.GetProductPicturesAsync(query)).Select(p => p.Id));

        Assert.True(await ProductPictureCommand.SetDefaultPictureAsync(product.Id, back.Id));
        Assert.Equal(back.Id, await ProductPictureCommand.GetDefaultPictureFileItemIdAsync(product.Id));
        back.IsDefaultPicture = false; // the first picture by sort order becomes the default
        back.SortOrder = 5;
        Assert.False((await ProductPictureCommand.UpdateProductPictureAsync(back)).IsDefaultPicture);
        Assert.Equal([(front.Id, true), (back.Id, false)],
            (await ProductPictureCommand.GetProductPicturesAsync(query)).Select(p => (p.Id, p.IsDefaultPicture)));

        // Deleting the default picture throws. Deleting any other picture returns true and only
        // marks it Deleted, so it can still be read.
        await Assert.ThrowsAsync<TorroZoDbException>(() => ProductPictureCommand.DeleteProductPictureAsync(product.Id, front.Id));
        Assert.True(await ProductPictureCommand.DeleteProductPictureAsync(product.Id, back.Id));
        Assert.Equal(EntityStatus.Deleted, (await ProductPictureCommand.GetProductPictureAsync(product.Id, back.Id)).Status);
    }

    [Fact]
    public async Task Resetting_the_defaults_gives_each_variant_its_first_picture_alone()
    {
        var product = await Make.Product(Make.Account());
        var (red, blue) = (await Make.Variant(product.Id, "Red"), await Make.Variant(product.Id, "Blue"));
        // Red's picture is created first. The asserted sort orders 2 and 3 for blue's pictures
        // count on from it.
        await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("red"), red.Id, isDefaultPicture: true);
        var front = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("blue front"), blue.Id);
        var back = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("blue back"), blue.Id);

        // An unchanged update is enough to reset the defaults. Blue's first picture becomes its
        // sole default, while red's picture stays with red.
        Assert.NotNull(await ProductPictureCommand.UpdateProductPictureAsync(back));
        var query = new ProductPictureSearchQuery
            { ProductId = product.Id, ProductVariantId = blue.Id, IncludeOnlyVariantAssignedPictures = true, SkipCache = true };
        Assert.Equal([(front.Id, 2, true), (back.Id, 3, false)],
            (await ProductPictureCommand.GetProductPicturesAsync(query)).Select(p => (p.Id, p.SortOrder, p.IsDefaultPicture)));
    }
}

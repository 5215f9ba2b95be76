using TorroZo.Common.Products;
using TorroZo.Common.Storage;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductPictureCommandTests
{
    private static async Task<long> File(string name)
    {
        using var db = new DbCentre();
        return await db.FileItems.Insert(new FileItem { Name = name }).ExecuteInsertAsync();
    }

    [Fact]
    public async Task Pictures_are_added_listed_the_default_moved_and_one_deleted()
    {
        var product = await Make.Product(Make.Account());
        var front = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("front"), isDefaultPicture: true);
        var back = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("back"));
        Assert.Equal([1, 2], new[] { front.SortOrder, back.SortOrder });

        var listed = await ProductPictureCommand.GetProductPicturesAsync(new ProductPictureSearchQuery
            { ProductId = product.Id, SkipCache = true });
        Assert.Equal([front.Id, back.Id], listed.Select(p => p.Id));
        Assert.Equal(EntityStatus.Active, listed[1].Status);

        Assert.True(await ProductPictureCommand.SetDefaultPictureAsync(product.Id, back.Id));
        Assert.Equal(back.Id, await ProductPictureCommand.GetDefaultPictureFileItemIdAsync(product.Id));
        await Assert.ThrowsAsync<TorroZoDbException>(() => ProductPictureCommand.DeleteProductPictureAsync(product.Id, back.Id));
        Assert.True(await ProductPictureCommand.DeleteProductPictureAsync(product.Id, front.Id));
        Assert.Equal(EntityStatus.Deleted, (await ProductPictureCommand.GetProductPictureAsync(product.Id, front.Id)).Status);
    }

    [Fact]
    public async Task Taking_the_default_off_moves_it_to_the_first_picture_and_keeps_the_others()
    {
        var product = await Make.Product(Make.Account());
        var front = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("front"), isDefaultPicture: true);
        var back = await ProductPictureCommand.CreateProductPictureAsync(product.Id, await File("back"));
        front.IsDefaultPicture = false;
        front.SortOrder = 5;
        Assert.False((await ProductPictureCommand.UpdateProductPictureAsync(front)).IsDefaultPicture);
        var listed = await ProductPictureCommand.GetProductPicturesAsync(new ProductPictureSearchQuery
            { ProductId = product.Id, SkipCache = true });
        Assert.Equal([(back.Id, true), (front.Id, false)], listed.Select(p => (p.Id, p.IsDefaultPicture)));
    }
}

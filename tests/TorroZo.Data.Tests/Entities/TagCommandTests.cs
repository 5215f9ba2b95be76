/*
 * Runs TagCommand on product and site-product tags. Tag names start with a GUID so tags from other
 * runs never match. PopulateTagAsync attaches a named tag to its owner and gives back the same
 * TagId for a name it has seen before. GetEntityTagsAsync reads an owner's tags, and
 * UpdateEntityTagsAsync replaces the owner's whole set. A blank name is refused with null.
 */
using TorroZo.Common.Tags;
using TorroZo.Data.Tags;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class TagCommandTests
{
    [Fact]
    public async Task Tags_of_a_product_are_given_listed_and_replaced()
    {
        var product = Random.Shared.NextInt64(1, long.MaxValue);
        var name = Guid.NewGuid().ToString();
        var red = (ProductEntityTag)await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = name + "red", ProductId = product });
        var blue = (ProductEntityTag)await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = name + "blue", ProductId = product });
        // Populating "red" a second time returns the first TagId instead of creating another tag.
        Assert.Equal(red.TagId, ((ProductEntityTag)await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = name + "red", ProductId = product })).TagId);

        var tags = await TagCommand.GetEntityTagsAsync<ProductEntityTag, ProductEntityTagCollection>(EntityTagOwnerType.Product, product);
        Assert.Equal([red.TagId, blue.TagId], tags.Select(t => t.TagId).Order());
        Assert.Equal([name + "blue", name + "red"], tags.Select(t => t.Name).Order());

        // Passing only blue as the new set drops red, and the returned list shows what is left.
        var kept = await TagCommand.UpdateEntityTagsAsync<ProductEntityTag, ProductEntityTagCollection>(EntityTagOwnerType.Product,
            product, [new ProductEntityTag { Name = name + "blue", TagId = blue.TagId, ProductId = product }]);
        Assert.Equal([blue.TagId], kept.Select(t => t.TagId));
    }

    [Fact]
    public async Task A_renamed_tag_takes_the_place_of_the_old_one()
    {
        var product = Random.Shared.NextInt64(1, long.MaxValue);
        var name = Guid.NewGuid().ToString();
        var red = await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = name + "red", ProductId = product });
        var blue = await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = name + "blue", ProductId = product });

        // Reusing red's TagId with the name green replaces red, so the product ends with blue and
        // green and no red.
        var tags = await TagCommand.UpdateEntityTagsAsync<ProductEntityTag, ProductEntityTagCollection>(EntityTagOwnerType.Product,
            product, [new ProductEntityTag { Name = name + "green", TagId = red.TagId, ProductId = product },
                new ProductEntityTag { Name = name + "blue", TagId = blue.TagId, ProductId = product }]);
        Assert.Equal([name + "blue", name + "green"], tags.Select(t => t.Name).Order());
    }

    [Fact]
    public async Task A_site_product_is_tagged_once()
    {
        var siteProduct = Random.Shared.NextInt64(1, long.MaxValue);
        var tag = new SiteProductEntityTag { Name = Guid.NewGuid().ToString(), SiteProductId = siteProduct };
        var given = await TagCommand.PopulateTagAsync(tag);
        // The result keeps the site-product subtype and its SiteProductId.
        Assert.Equal(siteProduct, Assert.IsType<SiteProductEntityTag>(given).SiteProductId);
        // The same tag given twice keeps one TagId, and the list below holds a single tag.
        Assert.Equal(given.TagId, (await TagCommand.PopulateTagAsync(tag)).TagId);

        var tags = await TagCommand.GetEntityTagsAsync<SiteProductEntityTag, SiteProductEntityTagCollection>(
            EntityTagOwnerType.SiteProduct, siteProduct);
        Assert.Equal([given.TagId], tags.Select(t => t.TagId));
    }

    [Fact]
    public async Task A_tag_without_name_is_refused()
    {
        // A name made only of whitespace is refused with null.
        Assert.Null(await TagCommand.PopulateTagAsync(new ProductEntityTag { Name = " ", ProductId = 1 }));
    }
}

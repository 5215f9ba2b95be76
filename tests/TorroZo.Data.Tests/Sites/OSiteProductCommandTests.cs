/*
 * Tests the site product commands on rows seeded straight into the database. A site category is
 * joined to the site through EntityCategories_SiteNavigation, and products are joined to
 * categories and routes. The first test walks through import, featuring, detach and listing. The
 * second checks that a product on two sites shows only the searched site's category and route, and
 * the last covers refusals for id 0.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteProductCommandTests
{
    [Fact]
    public async Task Products_are_imported_into_a_site_category_listed_featured_and_detached()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var category = await db.EntityCategories.Insert(new EntityCategory
            { AccountId = account, Name = "Shoes", EntityType = EntityType.Site, Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        // Ties the category to the site, because the searches below filter by both site and
        // category.
        await db.ExecuteAsync("insert into EntityCategories_SiteNavigation (EntityId, EntityCategoryId) " +
                              "values (@site, @category)", new { site, category });
        var boot = await db.Products.Insert(new Product { AccountId = account, Name = "Boot", Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        var sandal = await db.Products.Insert(new Product { AccountId = account, Name = "Sandal", Status = EntityStatus.Active })
            .ExecuteInsertAsync();

        // Importing both products returns both. Order() sorts the ids, so the return order is not
        // checked.
        var imported = await OSiteProductCommand.ImportProductsAsync(site, category, 0, [boot, sandal]);
        Assert.Equal([boot, sandal], imported.Select(p => p.Id).Order());
        // Importing boot again into the same category returns nothing, so products already
        // imported are skipped.
        Assert.Empty(await OSiteProductCommand.ImportProductsAsync(site, category, 0, [boot]));

        // The association update sets IsFeatured for boot in this category and returns it
        // featured.
        var featured = await OSiteProductCommand.UpdateSiteProductCategoryAssociationAsync(
            new OSiteProductCategoryAssociation { EntityId = boot, EntityCategoryId = category, IsFeatured = true });
        Assert.True(featured.IsFeatured);
        // After sandal is detached, boot is the only listed product, and it carries its featured
        // association and the Shoes category.
        Assert.True(await OSiteProductCommand.DetachProductsAsync(category, [sandal]));
        var listed = await OSiteProductCommand.GetSiteProductsAsync(new SiteProductSearchQuery
            { SiteId = site, SiteProductCategoryId = category, SkipCache = true });
        Assert.Equal(["Boot"], listed.Select(p => p.Name));
        Assert.True(listed[0].SiteProductCategoryAssociations.Single().IsFeatured);
        Assert.Equal("Shoes", listed[0].AssociatedSiteProductCategories.Single().Name);
        // Sandal can still be read on its own after the detach.
        Assert.Equal("Sandal", (await OSiteProductCommand.GetSiteProductAsync(sandal, skipCache: true)).Name);
        // A product id that matches no row gives an empty list.
        Assert.Empty(await OSiteProductCommand.GetSiteProductsAsync(new SiteProductSearchQuery
            { SiteId = site, ProductId = long.MaxValue, SkipCache = true }));
    }

    [Fact]
    public async Task A_product_searched_by_id_in_a_site_keeps_to_that_sites_categories_and_routes()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var otherSite = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var boot = await db.Products.Insert(new Product { AccountId = account, Name = "Boot", Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        // Gives boot a category, a navigation link and a route on each of two sites. The names
        // Shoes and Boots show which site a result came from.
        foreach (var (siteId, name) in new[] { (site, "Shoes"), (otherSite, "Boots") })
        {
            var category = await db.EntityCategories.Insert(new EntityCategory
                { AccountId = account, Name = name, EntityType = EntityType.Site, Status = EntityStatus.Active })
                .ExecuteInsertAsync();
            await db.ExecuteAsync("insert into EntityCategories_SiteNavigation (EntityId, EntityCategoryId) " +
                                  "values (@siteId, @category)", new { siteId, category });
            await db.ExecuteAsync("insert into EntityCategories_SiteProduct (EntityId, EntityCategoryId) " +
                                  "values (@boot, @category)", new { boot, category });
            await db.ExecuteAsync("insert into OSiteRoutes (SiteId, ProductId, UrlExpression) values (@siteId, @boot, @name)",
                new { siteId, boot, name });
        }

        // Searching boot on the first site must keep only that site's category and route, without
        // the other site's Boots rows.
        var found = (await OSiteProductCommand.GetSiteProductsAsync(new SiteProductSearchQuery
            { SiteId = site, ProductId = boot, SkipCache = true })).Single();
        Assert.Equal(["Shoes"], found.AssociatedSiteProductCategories.Select(c => c.Name));
        Assert.Equal(["Shoes"], found.Permalinks.Select(r => r.UrlExpression));
    }

    [Fact]
    public async Task Nothing_is_imported_into_no_site_or_detached_from_no_category()
    {
        // Site 0 imports nothing, and category 0 detaches nothing and returns false.
        Assert.Empty(await OSiteProductCommand.ImportProductsAsync(0, 1, 0, [1]));
        Assert.False(await OSiteProductCommand.DetachProductsAsync(0, [1]));
    }
}

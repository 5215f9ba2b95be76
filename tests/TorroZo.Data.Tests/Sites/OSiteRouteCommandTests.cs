/*
 * Tests the permalink route commands on random site ids. Create makes a route for product 7 with
 * an optional primary flag. The tests cover listing with the primary route first, url lookup that
 * ignores case, deletion, moving the primary flag within one content only, refusing a duplicate
 * url, and generating routes that reuse a page's route or add the page id to a taken url.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteRouteCommandTests
{
    private static Task<OSiteRoute> Create(long site, string url, bool primary = false) =>
        OSiteRouteCommand.CreatePermalinkRouteAsync(new OSiteRoute
        {
            SiteId = site, ProductId = 7, SiteContentType = OSiteContentType.Product, UrlExpression = url,
            IsPrimary = primary
        });

    [Fact]
    public async Task Routes_are_created_listed_changed_and_deleted_and_a_new_primary_takes_the_flag()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var first = await Create(site, "red-shoe");
        var second = await Create(site, "shoes/red", primary: true);

        var listed = await OSiteRouteCommand.GetPermalinkRoutesAsync(0, 10, site, productId: 7);
        // The primary second route is listed first, ahead of the first route, which is not
        // primary.
        Assert.Equal([(second.Id, true), (first.Id, false)], listed.Select(r => (r.Id, r.IsPrimary)));

        second.UrlExpression = "shoes/red-shoe";
        await OSiteRouteCommand.UpdatePermalinkRouteAsync(second);
        // The url lookup matches whatever the case.
        Assert.Equal(second.Id, (await OSiteRouteCommand.GetPermalinkRouteAsync(site, "Shoes/Red-Shoe")).Id);
        Assert.Equal(first.Id, (await OSiteRouteCommand.GetPermalinkRouteAsync(site, "red-shoe")).Id);
        Assert.True(await OSiteRouteCommand.DeleteRouteAsync(first.Id));
        Assert.Equal([second.Id], (await OSiteRouteCommand.GetPermalinkRoutesAsync(0, 10, site)).Select(r => r.Id));
        // After the delete, the old url no longer resolves and the lookup returns null.
        Assert.Null(await OSiteRouteCommand.GetPermalinkRouteAsync(site, "red-shoe"));
    }

    [Fact]
    public async Task A_new_primary_route_demotes_only_its_own_content_s_routes_in_the_cache_too()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        Task<OSiteRoute> Page(long page, string url) => OSiteRouteCommand.CreatePermalinkRouteAsync(new OSiteRoute
            { SiteId = site, SiteContentType = OSiteContentType.Page, SiteContentId = page, UrlExpression = url, IsPrimary = true });
        var about = await Page(1, "about");
        await Page(2, "contact");
        // Two pages on one site each keep a primary route, so about must still be primary.
        Assert.True((await OSiteRouteCommand.GetRouteAsync(about.Id, true)).IsPrimary);

        var first = await Create(site, "boot", primary: true);
        var second = await Create(site, "boots");
        second.IsPrimary = true;
        // Making second primary through update clears first's flag. Creating boots-new as primary
        // then clears second's flag, all within product 7.
        await OSiteRouteCommand.UpdatePermalinkRouteAsync(second);
        Assert.False((await OSiteRouteCommand.GetRouteAsync(first.Id)).IsPrimary);
        await Create(site, "boots-new", primary: true);
        Assert.False((await OSiteRouteCommand.GetRouteAsync(second.Id)).IsPrimary);
    }

    [Fact]
    public async Task A_url_that_the_site_already_has_is_refused()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        await Create(site, "sale");
        // A second route with the same url on the same site throws TorroZoException with this
        // message.
        var refused = await Assert.ThrowsAsync<TorroZoException>(() => Create(site, "sale"));
        Assert.Equal("Url has exist. please input an other one.", refused.Message);
    }

    [Fact]
    public async Task A_page_gets_one_generated_route_and_a_taken_url_gets_the_page_id()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        Task<OSiteRoute> Generate(long page, string url) => OSiteRouteCommand.GenerateRouteAsync(new OSiteRoute
            { SiteId = site, SiteContentType = OSiteContentType.Page, SiteContentId = page, UrlExpression = url });
        var about = await Generate(1, "about");
        // Generating again for page 1 returns its existing route unchanged. Page 2 asks for the
        // taken url and gets "about" plus its page id, giving about2.
        var again = await Generate(1, "about-us");
        var other = await Generate(2, "about");

        Assert.Equal((about.Id, "about"), (again.Id, again.UrlExpression));
        Assert.Equal("about2", other.UrlExpression);
    }

    [Fact]
    public async Task Each_product_gets_its_own_generated_route()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        Task<OSiteRoute> Generate(long product, string url) => OSiteRouteCommand.GenerateRouteAsync(new OSiteRoute
            { SiteId = site, SiteContentType = OSiteContentType.Product, ProductId = product, UrlExpression = url });
        await Generate(1, "boot");
        // Product 2 gets its own route with its own url, not the route that product 1 already has.
        var scarf = await Generate(2, "scarf");

        Assert.Equal((2L, "scarf"), (scarf.ProductId, scarf.UrlExpression));
    }
}

/*
 * Tests the navigation item commands on random site ids. Create builds an item for account 1 with
 * the site as its entity, and Names reads the site's items past the cache, sorted by id. The tests
 * cover create, rename and delete with queued jobs, translations read by language, refusal for
 * entities other than sites, the moving home page flag, and a category's permalink.
 */
using Newtonsoft.Json.Linq;
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteNavigationItemCommandTests
{
    private static Task<OSiteNavigationItem> Create(long site, string name, bool home = false,
        EntityType type = EntityType.Site, OSiteContentType content = OSiteContentType.Page) =>
        OSiteNavigationItemCommand.CreateNavigationItemAsync(new OSiteNavigationItem
        {
            AccountId = 1, EntityId = site, EntityType = type, Name = name, SiteContentType = content,
            IsSiteHomePage = home
        });

    private static async Task<IEnumerable<string>> Names(long site) =>
        (await OSiteNavigationItemCommand.GetNavigationItemsAsync(new OSiteNavigationItemSearchQuery
            { SiteId = site, SkipCache = true })).OrderBy(i => i.Id).Select(i => i.Name);

    [Fact]
    public async Task Navigation_items_are_created_listed_renamed_and_deleted()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var home = await Create(site, "Home");
        var shop = await Create(site, "Shop");
        Assert.Equal(["Home", "Shop"], await Names(site));
        // Creating an item queues jobs for both the item and its site on the Redis job list.
        var jobs = (await OeCore.Instance.DataCacheRedis.Database.ListRangeAsync(OeCore.JobQueueKey)).Select(j => JObject.Parse(j));
        Assert.Contains(jobs, j => (string)j["EntityType"] == typeof(OSiteNavigationItem).FullName && (long?)j["Id"] == shop.Id);
        Assert.Contains(jobs, j => (string)j["EntityType"] == typeof(OSite).FullName && (long?)j["Id"] == site);

        shop.Name = "Store";
        Assert.Equal("Store", (await OSiteNavigationItemCommand.UpdateNavigationItemAsync(shop)).Name);
        // Stores the promotion id string "1,2" for the shop item on this site, and the call
        // returns true.
        Assert.True(await OSiteNavigationItemCommand.UpdatePromotionIdsInStringAsync(
            new OSiteNavigationItemAssociation { EntityId = site, EntityCategoryId = shop.Id, PromotionIdsInString = "1,2" }));
        // Setting Home's status to Deleted removes it from the listing, which leaves only Store.
        Assert.True(await OSiteNavigationItemCommand.ChangeNavigationItemStatus(home.Id, EntityStatus.Deleted));
        Assert.Equal(["Store"], await Names(site));
    }

    [Fact]
    public async Task An_item_asked_for_in_a_language_is_its_translation_also_when_cached()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var home = await Create(site, "Home");
        var accueil = await OSiteNavigationItemCommand.CreateNavigationItemAsync(new OSiteNavigationItem
        {
            AccountId = 1, EntityId = site, EntityType = EntityType.Site, Name = "Accueil",
            SiteContentType = OSiteContentType.Page, LanguageId = 2, OriginalCategoryId = home.Id
        });

        // Language 2 returns the translation that points at Home through OriginalCategoryId. The
        // next call has no language and no skipCache, and it must still return Home itself.
        Assert.Equal(accueil.Id, (await OSiteNavigationItemCommand.GetNavigationItemAsync(home.Id, 2)).Id);
        Assert.Equal(home.Id, (await OSiteNavigationItemCommand.GetNavigationItemAsync(home.Id)).Id);
    }

    [Fact]
    public async Task An_item_of_another_entity_than_a_site_is_refused()
    {
        // EntityType.Product instead of Site makes the create return null.
        Assert.Null(await Create(Random.Shared.NextInt64(1, long.MaxValue), "Menu", type: EntityType.Product));
    }

    [Fact]
    public async Task A_new_home_page_takes_the_flag_from_the_old_one()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var old = await Create(site, "Welcome", home: true);
        // Creating a second home page moves the flag. Start becomes the site's home page, and
        // Welcome, read past the cache, no longer has the flag.
        var home = await Create(site, "Start", home: true);

        Assert.Equal(home.Id, (await OSiteNavigationItemCommand.GetHomePageNavigationItemAsync(site, true)).Id);
        Assert.False((await OSiteNavigationItemCommand.GetNavigationItemAsync(old.Id, skipCache: true)).IsSiteHomePage);
    }

    [Fact]
    public async Task A_site_product_category_shows_its_permalink()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var shoes = await Create(site, "Shoes", content: OSiteContentType.SiteProductCategory);
        var route = await OSiteRouteCommand.CreatePermalinkRouteAsync(new OSiteRoute
        {
            SiteId = site, EntityCategoryId = shoes.Id, SiteContentType = OSiteContentType.SiteProductCategory,
            UrlExpression = "shoes"
        });

        // A route whose category id and content type match the item comes back as its
        // SiteProductCategoryPermalink.
        Assert.Equal(route.Id,
            (await OSiteNavigationItemCommand.GetNavigationItemAsync(shoes.Id, skipCache: true)).SiteProductCategoryPermalink?.Id);
    }
}

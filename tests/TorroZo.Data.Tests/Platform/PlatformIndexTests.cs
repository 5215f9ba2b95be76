/*
 * Checks the Redis cache that PlatformIndex keeps in front of the database. An account is written
 * to its key on create and served from there until it is updated or read with the refresh flag,
 * and IndexDeleteAsync removes the key. Reindex calls for setting values, orders and products
 * write the keys that the readers use. Cached collections keep their TotalRecordsCount, and
 * creating a variant pushes a sync job onto the job queue list.
 */
using Newtonsoft.Json.Linq;
using TorroZo.Common.Accounts;
using TorroZo.Common.Entities;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Data.Accounts;
using TorroZo.Data.Entities;
using TorroZo.Data.Products;
using TorroZo.Data.Sales;
using TorroZo.Data.Tests.Sales;

namespace TorroZo.Data.Tests.Platform;

[Collection("db")]
public class PlatformIndexTests
{
    /// <summary>
    /// Gives direct access to the cache database, so tests can read and delete keys without going
    /// through the commands.
    /// </summary>
    private static StackExchange.Redis.IDatabase Redis => OeCore.Instance.DataCacheRedis.Database;

    [Fact]
    public async Task An_account_is_read_from_the_database_then_from_the_cache_until_updated()
    {
        var created = await AccountCommand.CreateAccountAsync(new TorroZoAccount
            { Name = "Cached", AccountType = (TorroZoAccountType)1 });
        // Accounts are cached as JSON under "torrozoaccount/" followed by the id.
        var key = $"torrozoaccount/{created.Id}";
        Assert.Equal("Cached", JObject.Parse(await Redis.StringGetAsync(key))["Name"]!.ToString());

        // The name is changed in SQL behind the cache. A plain read still returns the cached name,
        // while passing true reads the database.
        using (var db = new DbCentre())
            await db.Accounts.FullQuery("update TorroZoAccounts set name = 'Changed behind the cache' where id = @Id")
                .Params(new { created.Id }).ExecuteAsync();
        Assert.Equal("Cached", (await AccountCommand.GetAccountAsync(created.Id)).Name);
        Assert.Equal("Changed behind the cache", (await AccountCommand.GetAccountAsync(created.Id, true)).Name);

        created.Name = "Renamed";
        // Updating through the command rewrites both the database row and the cached JSON.
        await AccountCommand.UpdateAccountAsync(created);
        Assert.Equal("Renamed", (await AccountCommand.GetAccountAsync(created.Id)).Name);
        Assert.Equal("Renamed", JObject.Parse(await Redis.StringGetAsync(key))["Name"]!.ToString());

        // IndexDeleteAsync reports a Redis response of true, and the key is gone afterwards.
        Assert.True((await created.IndexDeleteAsync()).RedisResponse);
        Assert.False(await Redis.KeyExistsAsync(key));
    }

    [Fact]
    public async Task Reindexing_setting_values_leaves_them_where_the_cached_value_list_reads_them()
    {
        var (site, theme, template, page) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue),
            Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        // Creates a field under account 1 and one value for it, returning the value id.
        async Task<long> NewValue(EntityType type, long entityId, long templateId = 0, CustomEntityType customType = default)
        {
            var field = await EntityFieldCommand.CreateFieldAsync(new EntityField
                { AccountId = 1, Name = "f", FieldEntityType = type, EntityId = templateId });
            return (await EntityFieldValueCommand.CreateValueAsync(new EntityFieldValue { EntityFieldId = field.Id,
                EntityType = type, EntityId = entityId, CustomEntityId = templateId, CustomEntityType = customType })).Id;
        }
        async Task<long[]> Cached(string key) =>
            (await PlatformIndex.GetFromIndexAsync<EntityFieldValue, EntityFieldValueCollection>(key)).Select(v => v.Id).ToArray();

        var siteValue = await NewValue(EntityType.Site, site);
        // Each value reaches the cache through its reindex or refresh call, and is read back from
        // the key the collection's index helper builds, so the call and the helper must agree on
        // the key.
        await PlatformIndex.Entities.ReindexSiteSettingValuesAsync(site);
        Assert.Equal([siteValue], await Cached(EntityFieldValueCollection.GetSiteSettingValuesIndex(site)));
        var themeValue = await NewValue(EntityType.SiteTheme, theme, template);
        // The template id is passed before the theme id, the same order GetThemeSettingValuesIndex
        // takes.
        await PlatformIndex.Entities.RefreshThemeSettingValueCacheAsync(template, theme);
        Assert.Equal([themeValue], await Cached(EntityFieldValueCollection.GetThemeSettingValuesIndex(template, theme)));
        var pageValue = await NewValue(EntityType.SiteContent, page, customType: CustomEntityType.Page);
        await PlatformIndex.Entities.ReindexSiteContentValuesAsync(page, CustomEntityType.Page);
        Assert.Equal([pageValue], await Cached(EntityFieldValueCollection.GetSiteContentSettingValuesIndex(page)));
    }

    [Fact]
    public async Task Reindexing_an_order_puts_it_in_the_cache_with_its_items()
    {
        var order = await SalesOrderCommand.CreateSalesOrderAsync(SalesOrderCommandTests.NewOrder(Random.Shared.NextInt64(1, long.MaxValue), 1));
        // The key is removed first, so the assertion only passes if the reindex writes it again.
        await Redis.KeyDeleteAsync($"salesorder/{order.Id}");

        await PlatformIndex.Sales.ReindexSalesOrderAsync(order.Id);

        // The order built by SalesOrderCommandTests.NewOrder comes back from the cache with its
        // two items.
        Assert.Equal(2, (await PlatformIndex.GetFromIndexAsync<SalesOrder>(order.Id)).OrderItems.Count);
    }

    [Fact]
    public async Task Reindexing_a_missing_message_does_nothing()
    {
        // A missing order id must complete without throwing.
        await PlatformIndex.Messages.ReindexTorroZoMessageAsync(long.MaxValue);
    }

    [Fact]
    public async Task A_collection_keeps_its_total_in_the_cache()
    {
        // The total is 7 while only two items are held, which shows the total is cached apart from
        // the item count.
        var items = new TorroZoAccountCollection { new() { Id = 1, Name = "a" }, new() { Id = 2, Name = "b" } };
        items.TotalRecordsCount = 7;

        await items.IndexItAsync("collection-test");
        var cached = await PlatformIndex.GetFromIndexAsync<TorroZoAccount, TorroZoAccountCollection>("collection-test");

        Assert.Equal(["a", "b"], cached.Select(a => a.Name));
        Assert.Equal(7, cached.TotalRecordsCount);
    }

    [Fact]
    public async Task Reindexing_a_product_puts_each_of_its_variants_in_the_cache()
    {
        var product = await ProductCommand.CreateProductAsync(new Product { AccountId = Random.Shared.NextInt64(1, long.MaxValue), Name = "Reindexed" });
        var variants = new List<ProductVariant>();
        foreach (var name in new[] { "Red", "Blue" })
            variants.Add(await ProductVariantCommand.CreateVariantAsync(
                new ProductVariant { ProductId = product.Id, AccountId = product.AccountId, Name = name }, [1]));
        // Every variant key and the product key are cleared, so ReindexAsync alone has to write
        // all of them back.
        foreach (var variant in variants) await Redis.KeyDeleteAsync($"productvariant/{variant.Id}");
        await Redis.KeyDeleteAsync($"product/{product.Id}");

        await PlatformIndex.Products.ReindexAsync(product.Id);
        Assert.Equal("Reindexed", JObject.Parse(await Redis.StringGetAsync($"product/{product.Id}"))["Name"]!.ToString());

        foreach (var variant in variants)
        {
            var cached = JObject.Parse(await Redis.StringGetAsync($"productvariant/{variant.Id}"));
            Assert.Equal(variant.Name, cached["Name"]!.ToString());
            // Each cached variant keeps its name and points back to its product.
            Assert.Equal(product.Id, (long)cached["ProductId"]!);
        }
    }

    [Fact]
    public async Task A_new_variant_queues_a_product_sync_job_for_the_worker()
    {
        var product = await ProductCommand.CreateProductAsync(new Product { AccountId = 1, Name = "Queued" });

        // The variant is created without an AccountId.
        await ProductVariantCommand.CreateVariantAsync(new ProductVariant { ProductId = product.Id, Name = "Only" }, [1]);

        // The whole queue list is read, and each entry is JSON with QueueType, EntityType (the
        // full type name) and Id. Contains is used because other tests may queue jobs too.
        var jobs = (await Redis.ListRangeAsync(OeCore.JobQueueKey)).Select(job => JObject.Parse(job));
        Assert.Contains(jobs, job => (string)job["QueueType"] == nameof(Common.Workflows.JobQueueType.SyncProduct) &&
                                     (string)job["EntityType"] == typeof(Product).FullName &&
                                     (long)job["Id"] == product.Id);
    }
}

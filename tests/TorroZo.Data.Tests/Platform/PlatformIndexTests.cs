using Newtonsoft.Json.Linq;
using TorroZo.Common.Accounts;
using TorroZo.Common.Products;
using TorroZo.Data.Accounts;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Platform;

[Collection("db")]
public class PlatformIndexTests
{
    private static StackExchange.Redis.IDatabase Redis => OeCore.Instance.DataCacheRedis.Database;

    [Fact]
    public async Task An_account_is_read_from_the_database_then_from_the_cache_until_updated()
    {
        var created = await AccountCommand.CreateAccountAsync(new TorroZoAccount
            { Name = "Cached", AccountType = (TorroZoAccountType)1 });
        var key = $"torrozoaccount/{created.Id}";
        Assert.Equal("Cached", JObject.Parse(await Redis.StringGetAsync(key))["Name"]!.ToString());

        using (var db = new DbCentre())
            await db.Accounts.FullQuery("update TorroZoAccounts set name = 'Changed behind the cache' where id = @Id")
                .Params(new { created.Id }).ExecuteAsync();
        Assert.Equal("Cached", (await AccountCommand.GetAccountAsync(created.Id)).Name);
        Assert.Equal("Changed behind the cache", (await AccountCommand.GetAccountAsync(created.Id, true)).Name);

        created.Name = "Renamed";
        await AccountCommand.UpdateAccountAsync(created);
        Assert.Equal("Renamed", (await AccountCommand.GetAccountAsync(created.Id)).Name);
        Assert.Equal("Renamed", JObject.Parse(await Redis.StringGetAsync(key))["Name"]!.ToString());

        Assert.True((await created.IndexDeleteAsync()).RedisResponse);
        Assert.False(await Redis.KeyExistsAsync(key));
    }

    [Fact]
    public async Task Reindexing_a_missing_message_does_nothing()
    {
        await PlatformIndex.Messages.ReindexTorroZoMessageAsync(long.MaxValue);
    }

    [Fact]
    public async Task A_collection_keeps_its_total_in_the_cache()
    {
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
        foreach (var variant in variants) await Redis.KeyDeleteAsync($"productvariant/{variant.Id}");

        await PlatformIndex.Products.ReindexAsync(product.Id);

        foreach (var variant in variants)
        {
            var cached = JObject.Parse(await Redis.StringGetAsync($"productvariant/{variant.Id}"));
            Assert.Equal(variant.Name, cached["Name"]!.ToString());
            Assert.Equal(product.Id, (long)cached["ProductId"]!);
        }
    }

    [Fact]
    public async Task A_new_variant_queues_a_product_sync_job_for_the_worker()
    {
        var product = await ProductCommand.CreateProductAsync(new Product { AccountId = 1, Name = "Queued" });

        await ProductVariantCommand.CreateVariantAsync(new ProductVariant { ProductId = product.Id, Name = "Only" }, [1]);

        var jobs = (await Redis.ListRangeAsync(OeCore.JobQueueKey)).Select(job => JObject.Parse(job));
        Assert.Contains(jobs, job => (string)job["QueueType"] == nameof(Common.Workflows.JobQueueType.SyncProduct) &&
                                     (string)job["EntityType"] == typeof(Product).FullName &&
                                     (long)job["Id"] == product.Id);
    }
}

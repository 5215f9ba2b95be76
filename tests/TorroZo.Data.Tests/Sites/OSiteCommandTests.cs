/*
 * Tests the site commands on random account ids. The tests cover creating, listing and renaming
 * sites and reading them past the cache, a site without a language taking its account's language,
 * refusal without an account, and lookup by domain name. Create sets language 1 and an optional
 * default domain id.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Sites;
using TorroZo.Data.Languages;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteCommandTests
{
    private static Task<OSite> Create(long account, string name, long domain = 0) =>
        OSiteCommand.CreateSiteAsync(new OSite
        {
            AccountId = account, Name = name, Status = EntityStatus.Active, DefaultLanguageId = 1,
            DefaultDomainNameId = domain
        });

    [Fact]
    public async Task Sites_are_created_listed_and_renamed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var shop = await Create(account, "Shop");
        await Create(account, "Outlet");

        var listed = await OSiteCommand.GetSitesAsync(0, 10, account);
        // Sorting by id before comparing keeps the check independent of the listing order.
        Assert.Equal(["Shop", "Outlet"], listed.OrderBy(s => s.Id).Select(s => s.Name));

        shop.Name = "Main shop";
        Assert.Equal("Main shop", (await OSiteCommand.UpdateSiteAsync(shop)).Name);
        // skipCache makes the read show the new name without relying on a cached site.
        Assert.Equal("Main shop", (await OSiteCommand.GetOSiteAsync(shop.Id, skipCache: true)).Name);
    }

    [Fact]
    public async Task A_site_without_a_default_language_takes_its_account_s_language()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        // Seeds an account row and a language directly, then links them. The site created next
        // without DefaultLanguageId must then take that language.
        await db.ExecuteAsync("insert into TorroZoAccounts (Id, Name, Status) values (@account, 'Shop', 10)", new { account });
        var language = await db.Languages.Insert(new Language { Status = EntityStatus.Active }).ExecuteInsertAsync();
        await LanguageCommand.AssociateLanguageToAccountAsync(account, [language]);

        var site = await OSiteCommand.CreateSiteAsync(new OSite { AccountId = account, Name = "Shop", Status = EntityStatus.Active });
        Assert.Equal(language, site.DefaultLanguageId);
    }

    [Fact]
    public async Task A_site_without_an_account_is_refused()
    {
        // With no AccountId, the create returns null.
        Assert.Null(await OSiteCommand.CreateSiteAsync(new OSite { Name = "Nobody's" }));
    }

    [Fact]
    public async Task A_site_is_found_by_its_domains_and_its_cache_holds_them()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        const string insert = "insert into DomainNames (AccountId, SiteId, RootDomainName, Status) " +
                              "values (@account, @site, @name, 10) returning Id";
        // The main domain row has no site id and reaches the site only as its default domain,
        // while the second row names the site directly.
        var main = await db.ExecuteScalarAsync<long>(insert, new { account, site = (long?)null, name = $"{account}.example" });
        var site = await Create(account, "Shop", main);
        await db.ExecuteScalarAsync<long>(insert, new { account, site = site.Id, name = $"{account}.example.org" });

        // The lookup ignores case and a leading www and finds the site through either domain. The
        // cache then lists both root domains in this order.
        Assert.Equal(site.Id, (await OSiteCommand.GetOSiteByFqdnAsync($"WWW.{account}.example")).Id);
        Assert.Equal(site.Id, (await OSiteCommand.GetOSiteByFqdnAsync($"{account}.example.org")).Id);
        var cache = await OSiteCommand.GetSiteCacheAsync(site.Id);
        Assert.Equal([$"{account}.example", $"{account}.example.org"], cache.EnabledRootDomains);
    }
}

/*
 * Checks theme template creation, listing, update and deletion, along with the price, site and
 * currency filters of the template listing. Every template is created under a random author
 * account, so each listing sees only that test's rows. Create and List wrap the commands with
 * fixed defaults, so each test only states the values it varies.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class OSiteThemeTemplateCommandTests
{
    /// <summary>
    /// The author contact is fixed at 1. Price and currency default to 0, and a null site makes the
    /// template general rather than site-specific.
    /// </summary>
    private static Task<OSiteThemeTemplate> Create(long account, string name, decimal price = 0, long? site = null,
        long currency = 0) =>
        OSiteThemeTemplateCommand.CreateTemplateAsync(new OSiteThemeTemplate
        {
            AuthorAccountId = account, AuthorContactId = 1, Name = name, PurchasePrice = price, SpecificForSiteId = site,
            PurchaseCurrencyId = currency
        });

    /// <summary>
    /// Always asks for the first page of 10. The other positional arguments stay at zero or null so
    /// that only account, price range, currency, site and siteOnly vary between calls.
    /// </summary>
    private static Task<OSiteThemeTemplateCollection> List(long account, decimal? from = null, decimal? to = null,
        long site = 0, bool siteOnly = false, long? currency = null) =>
        OSiteThemeTemplateCommand.GetTemplatesAsync(0, 10, account, 0, null, null, from, to, currency, site, siteOnly);

    [Fact]
    public async Task Templates_are_created_listed_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var classic = await Create(account, "Classic");
        var modern = await Create(account, "Modern");
        // Ordered by Id because the listing order itself is not asserted.
        Assert.Equal(["Classic", "Modern"], (await List(account)).OrderBy(t => t.Id).Select(t => t.Name));

        modern.Name = "Modern II";
        Assert.Equal("Modern II", (await OSiteThemeTemplateCommand.UpdateTemplateAsync(modern)).Name);
        // After deletion the template must drop out of the account's listing, leaving only the
        // renamed one.
        Assert.True(await OSiteThemeTemplateCommand.DeleteTemplateAsync(classic.Id));
        Assert.Equal(["Modern II"], (await List(account)).Select(t => t.Name));
    }

    [Fact]
    public async Task A_template_without_a_name_is_refused()
    {
        // An empty name makes creation return null instead of a template.
        Assert.Null(await Create(Random.Shared.NextInt64(1, long.MaxValue), ""));
    }

    [Fact]
    public async Task Templates_are_filtered_by_price_and_by_the_site_they_are_made_for()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var free = await Create(account, "Free");
        var cheap = await Create(account, "Cheap", 10);
        var mine = await Create(account, "Mine", 50, site: 7);
        await Create(account, "Theirs", 50, site: 8);

        // Both price bounds are inclusive: free (0) is below 5, while cheap (10) and mine (50) are
        // kept; Theirs, also 50, is dropped because it is made for site 8.
        Assert.Equal([cheap.Id, mine.Id], (await List(account, from: 5, to: 50, site: 7)).Select(t => t.Id).Order());
        // Without price bounds, site 7 sees the general templates plus its own but not site 8's.
        Assert.Equal([free.Id, cheap.Id, mine.Id], (await List(account, site: 7)).Select(t => t.Id).Order());
        // siteOnly drops the general templates and leaves only those made for site 7.
        Assert.Equal([mine.Id], (await List(account, site: 7, siteOnly: true)).Select(t => t.Id));
    }

    [Fact]
    public async Task Templates_are_filtered_by_the_currency_they_are_priced_in()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var euro = await Create(account, "Euro", 10, currency: 1);
        await Create(account, "Dollar", 10, currency: 2);
        // Both templates cost 10, so only the currency id separates them.
        Assert.Equal([euro.Id], (await List(account, currency: 1)).Select(t => t.Id));
    }
}

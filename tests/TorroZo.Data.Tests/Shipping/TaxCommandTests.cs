/*
 * Checks the tax rate commands against the shared "db" collection. It seeds a Goods category with
 * a Food child and puts one rate on each. It then checks listing by category with and without
 * child categories and by status, the update and delete round trip, and the refusals that return
 * null or false.
 */
using TorroZo.Common.Taxes;
using TorroZo.Data.Taxes;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class TaxCommandTests
{
    [Fact]
    public async Task Rates_are_created_listed_by_category_with_its_children_changed_and_deleted()
    {
        var account = Seed.Account();
        var goods = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Goods" });
        var food = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Food", ParentId = goods.Id });
        // Every rate shares the account and country 1, so only the category and the rate value
        // differ between the two rows.
        TaxRate Rate(long category, decimal rate) => new() { AccountId = account, CountryId = 1, TaxCategoryId = category, Rate = rate };
        var standard = await TaxCommand.CreateTaxRateAsync(Rate(goods.Id, 0.2m));
        var reduced = await TaxCommand.CreateTaxRateAsync(Rate(food.Id, 0.05m));

        // Child categories are included by default, so the Goods query also returns the Food rate,
        // and the assertion puts the Food rate ahead of the Goods rate.
        Assert.Equal([reduced.Id, standard.Id],
            (await TaxCommand.GetTaxRatesAsync(0, 0, account, taxCategoryId: goods.Id)).Select(r => r.Id));
        Assert.Equal([standard.Id],
            (await TaxCommand.GetTaxRatesAsync(0, 0, account, taxCategoryId: goods.Id, includeSubCategories: false)).Select(r => r.Id));
        Assert.Equal(2, (await TaxCommand.GetTaxRatesAsync(0, 0, account, status: EntityStatus.Active)).Count);

        standard.Rate = 0.21m;
        Assert.Equal(0.21m, (await TaxCommand.UpdateTaxRateAsync(standard)).Rate);
        Assert.True(await TaxCommand.DeleteTaxRateAsync(reduced.Id));
        // The deleted reduced rate drops out of the Active list, and only the standard rate with
        // its updated 0.21 remains.
        var active = await TaxCommand.GetTaxRatesAsync(0, 0, account, status: EntityStatus.Active);
        Assert.Equal([(standard.Id, 0.21m)], active.Select(r => (r.Id, r.Rate)));
    }

    [Fact]
    public async Task A_rate_without_country_or_category_is_refused()
    {
        var account = Seed.Account();
        // A zero country or category makes the create return null, an update of a rate that has no
        // id also returns null, and deleting id 0 reports false.
        Assert.Null(await TaxCommand.CreateTaxRateAsync(new() { AccountId = account, TaxCategoryId = 1 }));
        Assert.Null(await TaxCommand.CreateTaxRateAsync(new() { AccountId = account, CountryId = 1 }));
        Assert.Null(await TaxCommand.UpdateTaxRateAsync(new() { AccountId = account, CountryId = 1, TaxCategoryId = 1 }));
        Assert.False(await TaxCommand.DeleteTaxRateAsync(0));
    }
}

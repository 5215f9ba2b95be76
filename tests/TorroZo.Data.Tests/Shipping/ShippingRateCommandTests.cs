/*
 * Checks ShippingRateCommand. Rates are created, then listed by account, method, rate group, page
 * and status. They are updated and deleted. A rate without a method is refused, and deleting id 0
 * returns false.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class ShippingRateCommandTests
{
    [Fact]
    public async Task Rates_are_created_listed_by_method_group_and_page_changed_and_deleted()
    {
        var account = Seed.Account();
        var method = await Seed.MethodAsync(account, "Post");
        // Builds a rate for the test's method; group 0 leaves the rate outside any group.
        ShippingRate Rate(decimal rate, long group = 0) => new() { AccountId = account, ShippingMethodId = method.Id, RateGroupId = group, Rate = rate };
        var cheap = await ShippingRateCommand.CreateShippingRateAsync(Rate(5, 3));
        var dear = await ShippingRateCommand.CreateShippingRateAsync(Rate(9));

        var listed = await ShippingRateCommand.GetShippingRatesAsync(0, 0, account, method.Id, skipCache: true);
        // The later-created dear comes first.
        Assert.Equal([dear.Id, cheap.Id], listed.Select(r => r.Id));
        // Only cheap was put in group 3.
        Assert.Equal([cheap.Id], (await ShippingRateCommand.GetShippingRatesAsync(0, 0, account, shippingRateGroupId: 3)).Select(r => r.Id));
        var page = await ShippingRateCommand.GetShippingRatesAsync(1, 1, account, method.Id);
        // With 1 and 1, the second of the two rows comes back, while TotalRecordsCount still
        // counts both.
        Assert.Equal([(cheap.Id, 2L)], page.Select(r => (r.Id, page.TotalRecordsCount)));

        cheap.Rate = 6;
        Assert.Equal(6, (await ShippingRateCommand.UpdateShippingRateAsync(cheap)).Rate);
        Assert.True(await ShippingRateCommand.DeleteShippingRateAsync(dear.Id));
        var active = await ShippingRateCommand.GetShippingRatesAsync(0, 0, account, statuses: [EntityStatus.Active]);
        // After dear is deleted, the Active filter counts one rate.
        Assert.Equal([(cheap.Id, 1L)], active.Select(r => (r.Id, active.TotalRecordsCount)));
    }

    [Fact]
    public async Task A_rate_without_method_is_refused()
    {
        Assert.Null(await ShippingRateCommand.CreateShippingRateAsync(new() { AccountId = Seed.Account(), Rate = 1 }));
        // Update returns null for a rate with only a method set.
        Assert.Null(await ShippingRateCommand.UpdateShippingRateAsync(new() { ShippingMethodId = 1 }));
        Assert.False(await ShippingRateCommand.DeleteShippingRateAsync(0));
    }
}

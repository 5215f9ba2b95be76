/*
 * Checks sales channels. A channel is created Active, listed through a search filter and renamed,
 * and one without a name or account is refused. The default channel of an account takes the
 * account's currency and country and its active payment solution, plus a new customer with one
 * contact. A promoter channel with CreateNew mapping gets a new default price group that takes
 * over prices not yet in any group. The last two tests insert accounts, solutions, products and
 * prices directly through DbCentre.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Payments;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class SalesChannelCommandTests
{
    [Fact]
    public async Task Channels_are_created_listed_by_account_name_and_type_and_renamed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var shop = await SalesChannelCommand.CreateNewSalesChannelAsync(
            new SalesChannel { AccountId = account, Name = "High Street Shop", ChannelType = SalesChannelType.InStore });
        var web = await SalesChannelCommand.CreateNewSalesChannelAsync(
            new SalesChannel { AccountId = account, Name = "Web", ChannelCategoryId = 9 });
        Assert.Equal(EntityStatus.Active, shop.Status);

        async Task<long[]> List(SalesChannelSearchFilter filter)
        {
            // Every list call is scoped to this test's account before searching.
            filter.AccountId = account;
            return (await SalesChannelCommand.GetSalesChannelsAsync(filter)).Select(c => c.Id).ToArray();
        }
        // Without other criteria, channels are listed newest first.
        Assert.Equal([web.Id, shop.Id], await List(new() { PageSize = 10 }));
        // Keyword search matches part of the name regardless of case.
        Assert.Equal([shop.Id], await List(new() { NameKeywords = "street" }));
        Assert.Equal([shop.Id], await List(new() { ChannelTypes = [SalesChannelType.InStore] }));
        // Filtering by category finds only the channel created with category 9.
        Assert.Equal([web.Id], await List(new() { ChannelCategoryId = 9 }));

        var created = web.CreatedOnUtc;
        (web.Name, web.CreatedOnUtc) = ("Online", default);
        // CreatedOnUtc is cleared before the update, yet the returned channel carries the stored
        // creation time rather than the cleared value.
        var renamed = await SalesChannelCommand.UpdateSalesChannelAsync(web);
        Assert.Equal(("Online", created), (renamed.Name, renamed.CreatedOnUtc));
        Assert.Equal("Online", (await SalesChannelCommand.GetSalesChannelAsync(web.Id)).Name);
    }

    [Fact]
    public async Task A_channel_without_name_or_account_is_not_stored()
    {
        // An empty name is refused. So is a missing account, on creation and on update.
        Assert.Null(await SalesChannelCommand.CreateNewSalesChannelAsync(new SalesChannel { AccountId = 5, Name = "" }));
        Assert.Null(await SalesChannelCommand.CreateNewSalesChannelAsync(new SalesChannel { Name = "Shop" }));
        Assert.Null(await SalesChannelCommand.UpdateSalesChannelAsync(new SalesChannel { Name = "Shop" }));
    }

    [Fact]
    public async Task The_default_in_store_channel_gets_its_own_customer_contact_and_the_active_payment_solution()
    {
        using var db = new DbCentre();
        var account = await db.Accounts.Insert(new TorroZoAccount { DefaultCurrencyId = 3, DefaultCountryId = 4 }).ExecuteInsertAsync();
        var solution = await db.PaymentSolutions.Insert(new PaymentSolution { AccountId = account, Status = EntityStatus.Active })
            .ExecuteInsertAsync();

        // Without a channel type no default channel is made.
        Assert.Null(await SalesChannelCommand.CreateDefaultSalesChannelAsync(account, null));
        var channel = await SalesChannelCommand.CreateDefaultSalesChannelAsync(account, SalesChannelType.InStore);
        // Currency 3 and country 4 come from the account, and the solution is the account's only
        // active one.
        Assert.Equal((SalesChannelType.InStore, 3L, 4L, solution), (channel.ChannelType, channel.DefaultCurrencyId,
            channel.DefaultCountryId, channel.DefaultPaymentSolutionId));
        Assert.Equal(OeCore.DefaultNames.Sales.DefaultSalesChannelName(SalesChannelType.InStore), channel.Name);
        var customer = await db.Customers.Query("Id = @Id").Params(new { Id = channel.DefaultCustomerId }).FetchAsync();
        // The generated customer belongs to the account and takes the account's country.
        Assert.Equal(("In Store Customer", account, 4L), (customer.Name, customer.OwnerAccountId, customer.CountryId));
        // Exactly one contact is linked to that customer.
        Assert.Equal(1, await db.ExecuteScalarAsync<int>(
            "select count(*) from Contacts_Customers where CustomerId = @Id", new { Id = customer.Id }));
    }

    [Fact]
    public async Task A_promoter_channel_gets_a_new_price_group_holding_the_prices_of_products_without_group()
    {
        using var db = new DbCentre();
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var product = await db.Products.Insert(new Product { AccountId = account }).ExecuteInsertAsync();
        // The price is stored without any group.
        var price = await db.TierPrices.Insert(new TierPrice { ProductId = product }).ExecuteInsertAsync();

        // MigrateExistPrice with CreateNew mapping creates a group named from
        // PromoterMappingPriceGroupName. It then moves the account's ungrouped prices into that
        // group.
        var channel = await SalesChannelCommand.CreateNewSalesChannelAsync(new SalesChannel
        {
            AccountId = account, Name = "Promoters", IsPromoterChannel = true, MigrateExistPrice = true,
            PromoterPriceGroupMappingMethod = PromoterPriceGroupMappingMethod.CreateNew, PromoterMappingPriceGroupName = "Promo"
        });
        var group = await db.TierPriceGroups.Query("Id = @Id").Params(new { Id = channel.DefaultPriceGroupId }).FetchAsync();
        // The new group is marked as the account's default.
        Assert.Equal(("Promo", account, true), (group.Name, group.AccountId, group.IsDefault));
        Assert.Equal(group.Id, await db.ExecuteScalarAsync<long>("select TierPriceGroupId from TierPrices where Id = @price", new { price }));
    }
}

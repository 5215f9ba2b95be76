/*
 * Checks sales orders. Creating one can add its customer, contact and addresses, and it computes
 * totals and sorts items. The tests also cover address copies, listing, search, paging, status
 * changes, a summary report in the account's currency, and shipping cost by rate calculation type.
 * NewOrder builds a two-item order with fixed shipping, tax and discount figures, and the totals
 * below are worked from those figures. Random account ids and directly inserted countries,
 * accounts, shipping methods and rates keep each test's data apart.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Addresses;
using TorroZo.Common.Customers;
using TorroZo.Common.Directory;
using TorroZo.Common.Sales;
using TorroZo.Common.Shipping;
using TorroZo.Common.Users;
using TorroZo.Data.Addresses;
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class SalesOrderCommandTests
{
    /// <summary>
    /// Items total 10 + 20 = 30 excluding tax and 2 + 4 = 6 tax. Shipping is 5 plus 1 tax, and the
    /// order discount is 2. The item quantities 1 and 3 drive per-unit shipping.
    /// </summary>
    internal static SalesOrder NewOrder(long account, long customer = 0, decimal rate = 1) => new()
    {
        AccountId = account, CurrencyId = 1, CurrencyRateToBaseCurrency = rate, CustomerId = customer,
        CustomerName = "Ann Ltd", CustomerEmail = "ann@shop.com",
        ShippingCostExclTax = 5, ShippingCostTax = 1, OrderLevelDiscountExclTax = 2,
        OrderItems =
        [
            new() { Status = EntityStatus.Active, ProductId = 7, ProductSku = "B", SubtotalExclTax = 10, SubtotalTax = 2, Quantity = 1 },
            new() { Status = EntityStatus.Active, ProductId = 8, ProductSku = "A", SubtotalExclTax = 20, SubtotalTax = 4, Quantity = 3 }
        ]
    };

    [Fact]
    public async Task Orders_store_their_customer_contact_and_addresses_are_listed_by_account_and_completed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var country = await db.Countries.Insert(new Country { Name = "Testland" }).ExecuteInsertAsync();
        Address NewAddress() => new() { AddressLine1 = "1 High St", CountryId = country, ZipPostcode = "ab1 2cd" };

        // Passing a new customer, contact and two addresses makes creation store and link them.
        // The flags also save both addresses for the customer.
        var first = await SalesOrderCommand.CreateSalesOrderAsync(NewOrder(account),
            new Customer { Name = "Ann Ltd", OwnerAccountId = account, BusinessTaxNumber = "GB1" },
            new Contact { FirstName = "Ann" }, NewAddress(), NewAddress(), saveNewShippingAddress: true, saveNewBillingAddress: true);
        // Both the customer and the contact received ids during creation.
        Assert.True(first.CustomerId > 0 && first.CustomerContactId > 0);
        // Tax is 6 on items plus 1 on shipping, giving 7. Excluding tax, 30 + 5 shipping − 2
        // discount gives 33. The VAT number comes from the new customer's business tax number.
        Assert.Equal(("GB1", OrderStatus.New, 30m, 6m, 6m + 1, 30m + 5 - 2),
            (first.CustomerVatNumber, first.OrderStatus, first.ItemsSubtotalExclTax, first.ItemsSubtotalTax,
                first.OrderTotalTax, first.OrderTotalExclTax));
        // Items come back sorted by SKU, not in the order they were given.
        Assert.Equal(["A", "B"], first.OrderItems.Select(i => i.ProductSku));

        var read = await SalesOrderCommand.GetSalesOrderAsync(first.Id, returnAddressDetails: true, skipCache: true);
        // The order's own addresses are static, flagged for their purpose, and have the postcode
        // upper-cased.
        Assert.Equal(("AB1 2CD", true, true),
            (read.ShippingAddress.ZipPostcode, read.ShippingAddress.IsShippingAddress, read.ShippingAddress.IsStaticAddress));
        Assert.Equal((true, true), (read.BillingAddress.IsBillingAddress, read.BillingAddress.IsStaticAddress));

        // the second order of that customer keeps a static copy of its saved shipping address
        var saved = (await AddressCommand.GetAddressesAsync(new AddressQuery
            { OwnerCustomerId = first.CustomerId, AddressPurposes = [AddressPurpose.Shipping], SkipCache = true })).Single();
        var second = NewOrder(account, first.CustomerId);
        second.ShippingAddressId = saved.Id;
        second = await SalesOrderCommand.CreateSalesOrderAsync(second);
        // Only the customer id was given this time, yet the VAT number is still filled from the
        // stored customer.
        Assert.Equal("GB1", second.CustomerVatNumber);
        var copy = (await SalesOrderCommand.GetSalesOrderAsync(second.Id, true, true, true)).ShippingAddress;
        // The order holds a static copy that points back at the saved address, not the saved
        // address itself.
        Assert.Equal((true, saved.Id), (copy.IsStaticAddress, copy.StaticCopyOfAddressId));

        var all = await SalesOrderCommand.GetSalesOrdersAsync(new SalesOrderQuery { AccountId = account });
        // Orders are listed newest first.
        Assert.Equal([second.Id, first.Id], all.Select(o => o.Id));
        second.CustomerName = "Ann Smith";
        var updated = await SalesOrderCommand.UpdateSalesOrderAsync(second);
        // Changing the name keeps both items and the creation time.
        Assert.Equal(("Ann Smith", 2, second.CreatedOnUtc), (updated.CustomerName, updated.OrderItems.Count, updated.CreatedOnUtc));
        // Status changes take a list of ids and return true when applied.
        Assert.True(await SalesOrderCommand.UpdateSalesOrderStatusAsync([second.Id], OrderStatus.Completed));
        var completed = await SalesOrderCommand.GetSalesOrdersAsync(
            new SalesOrderQuery { AccountId = account, OrderStatus = OrderStatus.Completed });
        Assert.Equal([(second.Id, OrderStatus.Completed)], completed.Select(o => (o.Id, o.OrderStatus)));
    }

    [Fact]
    public async Task An_order_without_account_or_items_is_not_stored()
    {
        // Account 0 is refused, an order with no items is refused, and a status change with no ids
        // returns false.
        Assert.Null(await SalesOrderCommand.CreateSalesOrderAsync(NewOrder(0, 5)));
        var empty = NewOrder(Random.Shared.NextInt64(1, long.MaxValue), 5);
        empty.OrderItems.Clear();
        Assert.Null(await SalesOrderCommand.CreateSalesOrderAsync(empty));
        Assert.False(await SalesOrderCommand.UpdateSalesOrderStatusAsync([], OrderStatus.Completed));
    }

    [Fact]
    public async Task Orders_are_found_by_id_email_or_name_paged_and_summed_in_the_base_currency()
    {
        using var db = new DbCentre();
        // The report takes its currency id and display text from this account.
        var account = await db.Accounts.Insert(new TorroZoAccount { DefaultCurrencyId = 3, DefaultCurrencyDisplay = "EUR" })
            .ExecuteInsertAsync();
        // Rate 0.5 makes this order's total of 40 count as 80 in the base currency, since the
        // report divides by the rate.
        var bob = NewOrder(account, 5, rate: 0.5m);
        (bob.CustomerName, bob.CustomerEmail) = ("Bob", "bob@x.com");
        bob = await SalesOrderCommand.CreateSalesOrderAsync(bob);
        var ann = await SalesOrderCommand.CreateSalesOrderAsync(NewOrder(account, 6));
        var gone = await SalesOrderCommand.CreateSalesOrderAsync(NewOrder(account, 6));
        await SalesOrderCommand.UpdateSalesOrderStatusAsync([ann.Id], OrderStatus.Completed);
        // The record status can be changed separately from the order status, which makes this
        // order inactive.
        await SalesOrderCommand.UpdateSalesOrderStatusAsync([gone.Id], recordStatus: EntityStatus.Inactive);

        async Task<long[]> Find(string keywords, EntityStatus? status = EntityStatus.Active) =>
            (await SalesOrderCommand.GetSalesOrdersAsync(new SalesOrderQuery
                { AccountId = account, NameKeywords = keywords, Status = status })).Select(o => o.Id).ToArray();
        // Keywords match an order id, an email, part of an email or a customer name.
        Assert.Equal([bob.Id], await Find(bob.Id.ToString()));
        Assert.Equal([ann.Id], await Find("ann@shop.com"));
        Assert.Equal([bob.Id], await Find("ob@x"));
        // A null status searches inactive orders too, newest first.
        Assert.Equal([gone.Id, ann.Id], await Find("Ann", null));
        // Page index is zero-based. With two active orders and a page size of 1, index 1 holds the
        // older one, while the total still counts both.
        var page = await SalesOrderCommand.GetSalesOrdersAsync(new SalesOrderQuery
            { AccountId = account, Status = EntityStatus.Active, PageIndex = 1, PageSize = 1 });
        Assert.Equal((bob.Id, 2), (page.Single().Id, page.TotalRecordsCount));

        // each order totals 33 + 7 = 40 in its currency
        var report = await SalesOrderCommand.GetSalesOrderSummaryReportAsync(account);
        // New orders add up to 80 from the half-rate order plus 40 from another. The completed
        // order adds 40.
        Assert.Equal((3L, "EUR", 2L, 80m + 40, 1L, 40m), (report.CurrencyId, report.CurrencyDisplay,
            report.TotalNewOrdersInPeriod, report.TotalNewOrderVolume, report.TotalCompletedOrdersInPeriod,
            report.TotalCompletedOrderVolume));
        // Account 0 gives no report.
        Assert.Null(await SalesOrderCommand.GetSalesOrderSummaryReportAsync(0));
    }

    [Fact]
    public async Task Shipping_costs_the_highest_rate_of_the_method_per_item_capped_with_its_tax()
    {
        using var db = new DbCentre();
        var country = await db.Countries.Insert(new Country { Name = "Testland" }).ExecuteInsertAsync();
        await db.AddressLocations.Insert(new AddressLocation { CountryId = country, ShortName = "Kent", Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        var method = await db.ShippingMethods.Insert(new ShippingMethod
            { Status = EntityStatus.Active, RateCalculationType = ShippingRateCalculationType.RatePerItem }).ExecuteInsertAsync();
        // Two per-item rates of 3 and 4, each with 0.2 tax and a cap of 7 per order.
        foreach (var rate in new[] { 3m, 4m })
            await db.ShippingRates.Insert(new ShippingRate
                { Status = EntityStatus.Active, ShippingMethodId = method, Rate = rate, TaxRate = 0.2m, MaxRateTotalPerOrder = 7 })
                .ExecuteInsertAsync();
        // The rate of 5 is limited to another country, so it does not apply to this address.
        await db.ShippingRates.Insert(new ShippingRate { Status = EntityStatus.Active, ShippingMethodId = method, Rate = 5,
            ShippingRateCriteria = new() { LimitedToCountryIds = [country + 1] } }).ExecuteInsertAsync();

        var order = NewOrder(1);
        (order.ShippingMethodId, order.ShippingAddressPostcode) = (method, "Maidstone, Kent, ME1 1AA");
        order.ShippingAddress = new Address { CountryId = country };
        var cost = await SalesOrderCommand.CalculateShippingCost(order);
        // At the highest applicable rate, 4, the two items cost more than the cap, so 7 is charged
        // with 7 × 0.2 = 1.4 tax.
        Assert.Equal((7m, 1.4m), (cost.TotalExclTax, cost.Tax));

        // With one item of quantity 1 left, 4 × 1 = 4 stays under the cap.
        order.OrderItems.RemoveAt(1);
        Assert.Equal(4m, (await SalesOrderCommand.CalculateShippingCost(order)).TotalExclTax);
    }

    [Fact]
    public async Task Weight_based_shipping_costs_the_rate_per_unit_of_quantity()
    {
        using var db = new DbCentre();
        var method = await db.ShippingMethods.Insert(new ShippingMethod
            { Status = EntityStatus.Active, RateCalculationType = ShippingRateCalculationType.WeightBased }).ExecuteInsertAsync();
        // The method has a single rate of 2 with no limits.
        await db.ShippingRates.Insert(new ShippingRate { Status = EntityStatus.Active, ShippingMethodId = method, Rate = 2 })
            .ExecuteInsertAsync();

        var order = NewOrder(1);
        (order.ShippingMethodId, order.ShippingAddress) = (method, new Address());
        // Weight-based shipping charges the rate per unit of quantity, so 2 × (1 + 3) = 8 across
        // both items.
        Assert.Equal(2m * (1 + 3), (await SalesOrderCommand.CalculateShippingCost(order)).TotalExclTax);
    }
}

/*
 * Checks SalesQuoteCommand.CreateNewQuoteAsync. A quote given a new customer and a new shipping
 * address stores both and links them. A later quote that points at the first quote's address gets
 * a static copy of that address instead of the address itself. A quote with no items, or with
 * customer 0, is not stored and yields null.
 */
using TorroZo.Common.Addresses;
using TorroZo.Common.Customers;
using TorroZo.Common.Sales;
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class SalesQuoteCommandTests
{
    /// <summary>
    /// Builds a quote with two empty items on sales channel 2; the customer defaults to 1.
    /// </summary>
    private static Quote NewQuote(long account, long customer = 1) => new()
        { AccountId = account, CustomerId = customer, SalesChannelId = 2, QuoteItems = [new(), new()] };

    [Fact]
    public async Task Quotes_store_a_new_customer_and_address_and_a_later_quote_keeps_a_copy_of_it()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        // The new customer is stored with the quote's account as its OwnerAccountId, as the check
        // at 56 shows.
        var first = await SalesQuoteCommand.CreateNewQuoteAsync(NewQuote(account),
            new Customer { Name = "Quoted Ltd" }, newShippingAddress: new Address { AddressLine1 = "2 Low St", CountryId = 4 });
        Assert.Equal((EntityStatus.Active, 2), (first.Status, first.QuoteItems.Count));
        Assert.All(first.QuoteItems, item => Assert.Equal(first.Id, item.QuoteId));
        var customer = await db.Customers.Query("Id = @Id").Params(new { Id = first.CustomerId }).FetchAsync();
        Assert.Equal(("Quoted Ltd", account), (customer.Name, customer.OwnerAccountId));

        var second = NewQuote(account, first.CustomerId);
        // Reuses the first quote's shipping address as billing, so the next read shows how a
        // shared address is handled.
        second.BillingAddressId = first.ShippingAddressId;
        second = await SalesQuoteCommand.CreateNewQuoteAsync(second);
        Assert.NotEqual(first.Id, second.Id);
        var copy = await db.Addresses.Query("Id = @Id").Params(new { Id = second.BillingAddressId }).FetchAsync<Address>();
        // The stored billing address is a static copy that points back to the original through
        // StaticCopyOfAddressId, so BillingAddressId no longer equals the first quote's
        // ShippingAddressId.
        Assert.Equal(("2 Low St", true, first.ShippingAddressId), (copy.AddressLine1, copy.IsStaticAddress, copy.StaticCopyOfAddressId));
    }

    [Fact]
    public async Task A_quote_without_items_or_customer_is_not_stored()
    {
        var quote = NewQuote(Random.Shared.NextInt64(1, long.MaxValue));
        quote.QuoteItems.Clear();
        Assert.Null(await SalesQuoteCommand.CreateNewQuoteAsync(quote));
        // Customer 0 is refused even though the account and items are set.
        Assert.Null(await SalesQuoteCommand.CreateNewQuoteAsync(NewQuote(5, 0)));
    }
}

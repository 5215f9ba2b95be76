/*
 * Creates a sales quote, together with any new customer and addresses it needs, inside one
 * database transaction, then reads the stored quote back with its items. Every address the quote
 * points to is stored as a static row. New addresses are inserted and linked to the customer,
 * while existing ones are copied with a back reference to their source. GetQuoteAsync opens its
 * own context and runs only after the commit.
 */
using TorroZo.Common.Addresses;
using TorroZo.Common.Customers;
using TorroZo.Common.Sales;

namespace TorroZo.Data.Sales;

public static class SalesQuoteCommand
{
    public static async Task<Quote?> CreateNewQuoteAsync(Quote? quote,
        Customer? newCustomer = null,
        Address? newBillingAddress = null,
        Address? newShippingAddress = null)
    {
        // Any quote that is null, lacks positive customer, account or sales channel ids, has no
        // items, or already has an id skips all work and returns null.
        if (quote is { CustomerId: > 0
            , AccountId: > 0
            , SalesChannelId: > 0
            , QuoteItems.Count: > 0
            , Id: 0 })
        {
            using var db = new DbCentre();
            // Every insert below uses this transaction, which is committed only after the quote
            // and all its items are stored; an early return or an exception disposes it without a
            // commit.
            var transaction = await db.GetDbTransactionAsync();
            try
            {
                // A new customer is inserted only when it has a name; it is owned by the quote's
                // account and, when the insert returns an id, replaces the quote's customer, so
                // the address links below point to it.
                if (newCustomer?.Name.IsNotNullOrEmpty() == true)
                {
                    newCustomer.OwnerAccountId = quote.AccountId;
                    newCustomer.Status = EntityStatus.Active;
                    newCustomer.CreatedOnUtc = DateTime.UtcNow;
                    long newCustomerId = await db.Customers.Insert(newCustomer).ExecuteInsertAsync();
                    if (newCustomerId > 0) quote.CustomerId = newCustomerId;
                }

                // A new shipping address needs a first line and a country, and it takes priority
                // over any ShippingAddressId already on the quote.
                if (newShippingAddress?.AddressLine1.IsNotNullOrEmpty() == true &&
                    newShippingAddress.CountryId > 0)
                {
                    newShippingAddress.IsStaticAddress = true;
                    long newAddressId = await db.Addresses.Insert(newShippingAddress).ExecuteInsertAsync();
                    if (newAddressId > 0)
                    {
                        await db.AddressOwnerCustomerAssociations
                            .Insert(new AddressCustomerAssociation()
                            {
                                AddressId = newAddressId,
                                CustomerId = quote.CustomerId
                            }).ExecuteAsync();
                        quote.ShippingAddressId = newAddressId;
                    }
                }
                else if (quote.ShippingAddressId > 0)
                {
                    // An existing address is not used directly; a static copy is made so the quote
                    // keeps its own row.
                    var shippingAddress = await db.Addresses
                        .Query("Id = @Id")
                        .Params(new { Id = quote.ShippingAddressId })
                        .FetchAsync<Address>();
                    if (shippingAddress?.Id == quote.ShippingAddressId)
                    {
                        shippingAddress.IsStaticAddress = true;
                        shippingAddress.StaticCopyOfAddressId = shippingAddress.Id;
                        // Clearing the id after recording the source makes the insert create a new
                        // row and leaves the original address untouched.
                        shippingAddress.Id = 0;
                        long newAddressId = await db.Addresses.Insert(shippingAddress).ExecuteInsertAsync();
                        // If the copy does not insert, the quote keeps pointing at the original
                        // address.
                        if (newAddressId > 0) quote.ShippingAddressId = newAddressId;
                    }
                }


                // Billing follows the same rules as shipping, with its link also using the
                // possibly replaced customer id.
                if (newBillingAddress?.AddressLine1.IsNotNullOrEmpty() == true &&
                    newBillingAddress.CountryId > 0)
                {
                    newBillingAddress.IsStaticAddress = true;
                    long newAddressId = await db.Addresses.Insert(newBillingAddress).ExecuteInsertAsync();
                    if (newAddressId > 0)
                    {
                        await db.AddressOwnerCustomerAssociations
                            .Insert(new AddressCustomerAssociation()
                            {
                                AddressId = newAddressId,
                                CustomerId = quote.CustomerId
                            }).ExecuteAsync();
                        quote.BillingAddressId = newAddressId;
                    }
                }
                else if (quote.BillingAddressId > 0)
                {
                    var billingAddress = await db.Addresses
                        .Query("Id = @Id")
                        .Params(new { Id = quote.BillingAddressId })
                        .FetchAsync<Address>();
                    if (billingAddress?.Id == quote.BillingAddressId)
                    {
                        billingAddress.IsStaticAddress = true;
                        billingAddress.StaticCopyOfAddressId = billingAddress.Id;
                        billingAddress.Id = 0;
                        long newAddressId = await db.Addresses.Insert(billingAddress).ExecuteInsertAsync();
                        if (newAddressId > 0) quote.BillingAddressId = newAddressId;
                    }
                }

                quote.UpdatedOnUtc = DateTime.UtcNow;
                quote.Status = EntityStatus.Active;
                long newQuoteId = await db.SalesQuotes.Insert(quote).ExecuteInsertAsync();
                // A failed quote insert returns null before the commit, so any customer or address
                // inserted above is left uncommitted.
                if (newQuoteId <= 0) return null;

                foreach (var orderItem in quote.QuoteItems)
                {
                    orderItem.QuoteId = newQuoteId;
                    // A single item that fails to insert throws, and the whole quote is abandoned
                    // uncommitted.
                    if (await db.SalesQuoteItems.Insert(orderItem).ExecuteInsertAsync() <= 0)
                        throw new TorroZoDbException(
                            "Invalid order item identified when adding to data store.");
                }

                transaction.Commit();
                // Reading the quote back after the commit gives the caller the stored values and
                // item rows rather than the input object.
                return await GetQuoteAsync(newQuoteId);
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a non-positive id or when no quote matches; items are loaded only when the
    /// quote was found and getItems is true.
    /// </summary>
    private static async Task<Quote?> GetQuoteAsync(long quoteId, bool getItems = true)
    {
        if (quoteId > 0)
        {
            using var db = new DbCentre();
            var quote = await db.SalesQuotes.Query("Id = @Id")
                .Params(new
                {
                    Id = quoteId
                })
                .FetchAsync<Quote>();
            if (quote?.Id > 0 && getItems)
            {
                quote.QuoteItems = await db.SalesQuoteItems.Query($"QuoteId = @quoteId")
                    .Params(new { quoteId })
                    .FetchAsync<QuoteItem, QuoteItemCollection>();
            }

            return quote;
        }

        return null;
    }
}

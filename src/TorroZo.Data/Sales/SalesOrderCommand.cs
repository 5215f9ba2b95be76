/*
 * Creates, updates, reads and searches sales orders, and works out an order's shipping cost, using
 * a database context plus a search index that serves as a read cache. Creating an order runs in
 * one database transaction: it stores or resolves the customer, contact and address snapshots
 * first, derives the order totals, inserts the order and its items, commits, and then reads the
 * order back through GetSalesOrderAsync. GetSalesOrderAsync reads the index first and falls back
 * to the database, and when it falls back it writes the assembled order into the index. The status
 * update re-reads each changed order with the cache skipped so the index is refreshed. Listing
 * builds a search-index query and an SQL where-clause from the same filters, so the database can
 * answer when the index fails or is skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Accounts;
using TorroZo.Common.Addresses;
using TorroZo.Common.Customers;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Common.Sales.Reports;
using TorroZo.Common.Shipping;
using TorroZo.Common.Users;
using TorroZo.Data.Addresses;
using TorroZo.Restme.Utils;
using Nest;
using TorroZo.Common;
using TorroZo.Data.Shippings;
using TorroZo.Data.Users;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.GoogleUtils;
using TorroZo.Restme.GoogleUtils.Models;
using Currency = TorroZo.Common.Directory.Currency;

namespace TorroZo.Data.Sales;

/// <summary>
/// Every member is static and opens its own DbCentre, so no state is kept between calls.
/// </summary>
public class SalesOrderCommand
{
    /// <summary>
    /// Returns the stored order as read back after commit, or null when the guard fails or the
    /// order insert yields no key. The customer, contact and address arguments are written to (ids,
    /// owner, flags), so callers see those changes on their own objects.
    /// </summary>
    public static async Task<SalesOrder> CreateSalesOrderAsync(SalesOrder order,
                                                               Customer customer = null,
                                                               Contact contact = null,
                                                               Address billingAddress = null,
                                                               Address shippingAddress = null,
                                                               bool saveNewShippingAddress = false,
                                                               bool saveNewBillingAddress = false)
    {
        // An order needs an account, a currency, at least one item, and either an existing
        // customer id or a named customer owned by the same account; otherwise nothing is touched
        // and null is returned.
        if (order?.AccountId > 0
         && order.CurrencyId > 0
         && (order.CustomerId > 0
          || (customer?.Name?.IsNotNullOrEmpty() == true && customer.OwnerAccountId == order.AccountId))
         && order.OrderItems?.Count > 0)
        {
            SalesOrder ret = null;
            using (var db = new DbCentre())
            {
                // All inserts below share this transaction and it is committed only after the last
                // order item is stored, so an exception or a zero order key leaves the work
                // uncommitted.
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    #region customer profile to save for the first time

                    // A customer id on the order takes precedence; the customer argument is only
                    // used when the order has none. The VAT number is copied before the id is
                    // resolved so it is set for both new and existing customers.
                    if (order.CustomerId <= 0 && customer?.Name.IsNotNullOrEmpty() == true)
                    {
                        order.CustomerVatNumber = customer.BusinessTaxNumber;
                        if (customer.Id > 0)
                        {
                            order.CustomerId = customer.Id;
                        }
                        else
                        {
                            customer.OwnerAccountId = order.AccountId;
                            customer.Status = EntityStatus.Active;
                            customer.CreatedOnUtc = DateTime.UtcNow;
                            // A failed insert (key 0 or less) leaves CustomerId unset, and the
                            // order is still inserted afterwards with that value.
                            var newCustomerId = await db.Customers.Insert(customer, grabKey: true)
                                                        .ExecuteInsertAsync();
                            if (newCustomerId > 0)
                            {
                                order.CustomerId = newCustomerId;
                            }
                        }
                    }
                    else if (order.CustomerId > 0)
                    {
                        // With a known customer id, the customer is reloaded only to copy its tax
                        // number; the reloaded object also feeds the VAT fallback further down.
                        customer = await db.Customers.Query("Id = @customerId")
                                           .Params(new { customerId = order.CustomerId })
                                           .FetchAsync();

                        if (customer?.Id == order.CustomerId)
                        {
                            order.CustomerVatNumber = customer.BusinessTaxNumber;
                        }
                    }

                    #endregion

                    #region storing customer contact info

                    // A contact is linked only when the order has a customer and no contact yet,
                    // and only if the contact has a first name.
                    if (contact?.FirstName.IsNotNullOrEmpty() == true
                     && order.CustomerId > 0
                     && order.CustomerContactId <= 0)
                    {
                        if (contact.Id > 0)
                        {
                            order.CustomerContactId = contact.Id;
                        }
                        else
                        {
                            contact.OwnerAccountId = order.AccountId;
                            contact.AssociatedCustomerId = order.CustomerId;
                            // The same DbCentre is passed in, so the contact is created through
                            // this method's database context.
                            var newContact = await ContactCommand.CreateContactAsync(contact, db);
                            if (newContact != null && newContact.Id > 0)
                            {
                                order.CustomerContactId = newContact.Id;
                            }
                        }
                    }

                    #endregion

                    #region store shipping addresses

                    // The order keeps its own copy of the address, marked static, so later edits
                    // to the customer's address book do not change past orders. An address needs a
                    // first line and a country to be used.
                    if (shippingAddress?.AddressLine1.IsNotNullOrEmpty() == true && shippingAddress.CountryId > 0)
                    {
                        shippingAddress.IsStaticAddress = true;
                        shippingAddress.IsBillingAddress = false;
                        shippingAddress.IsShippingAddress = true;
                        shippingAddress.IsPremiseAddress = false;
                        // When an existing address is given, its id is kept as the source
                        // reference and cleared so the insert creates a new row instead of
                        // clashing with the original.
                        if (shippingAddress.Id > 0)
                        {
                            shippingAddress.StaticCopyOfAddressId = shippingAddress.Id;
                            shippingAddress.Id = 0;
                        }

                        // Postcodes are stored upper-cased, e.g. "ab1 2cd" becomes "AB1 2CD".
                        shippingAddress.ZipPostcode = shippingAddress.ZipPostcode?.ToUpper();

                        var shippingAddressId = await db.Addresses.Insert(shippingAddress, grabKey: true)
                                                        .ExecuteInsertAsync();
                        if (shippingAddressId > 0)
                        {
                            // Saving for later inserts the same data a second time as a
                            // non-static, customer-owned address, and links that second row to the
                            // customer through the association table.
                            if (saveNewShippingAddress)
                            {
                                shippingAddress.IsStaticAddress = false;
                                shippingAddress.OwnerCustomerId = order.CustomerId;
                                shippingAddress.Status = EntityStatus.Active;
                                var savedShippingAddressId = await db.Addresses.Insert(shippingAddress, grabKey: true)
                                                                     .ExecuteInsertAsync();
                                if (savedShippingAddressId > 0)
                                {
                                    await db.AddressOwnerCustomerAssociations
                                            .Insert(new AddressCustomerAssociation
                                                    {
                                                        AddressId = savedShippingAddressId,
                                                        CustomerId = order.CustomerId
                                                    }, grabKey: true)
                                            .ExecuteAsync();
                                }
                            }

                            // The order points at the static snapshot, not at the reusable address
                            // saved for the customer.
                            order.ShippingAddressId = shippingAddressId;
                        }
                    }
                    else if (order.ShippingAddressId > 0 && order.ShippingAddress == null)
                    {
                        var shippingAddr = await db.Addresses.Query("Id = @Id")
                                                   .Params(new { Id = order.ShippingAddressId })
                                                   .FetchAsync<Address>();

                        // The id check guards against an empty or mismatched fetch; if no copy is
                        // inserted the order keeps the original address id.
                        if (shippingAddr is { Id: > 0 } && shippingAddr.Id == order.ShippingAddressId)
                        {
                            shippingAddr.IsStaticAddress = true;
                            shippingAddr.StaticCopyOfAddressId = shippingAddr.Id;
                            shippingAddr.Id = 0;
                            shippingAddr.IsBillingAddress = false;
                            shippingAddr.IsShippingAddress = true;
                            shippingAddr.IsPremiseAddress = false;
                            shippingAddr.ZipPostcode = shippingAddr.ZipPostcode?.ToUpper();

                            var shippingAddressCopyId = await db.Addresses.Insert(shippingAddr, grabKey: true)
                                             .ExecuteInsertAsync();

                            if (shippingAddressCopyId > 0)
                            {
                                order.ShippingAddressId = shippingAddressCopyId;
                            }
                        }
                    }

                    #endregion

                    #region store billing addresses

                    // Billing addresses follow the same snapshot and save-for-later steps as
                    // shipping addresses, with the billing flag set instead.
                    if (billingAddress?.AddressLine1.IsNotNullOrEmpty() == true && billingAddress.CountryId > 0)
                    {
                        billingAddress.IsStaticAddress = true;
                        billingAddress.IsBillingAddress = true;
                        billingAddress.IsShippingAddress = false;
                        billingAddress.IsPremiseAddress = false;
                        if (billingAddress.Id > 0)
                        {
                            billingAddress.StaticCopyOfAddressId = billingAddress.Id;
                            billingAddress.Id = 0;
                        }

                        billingAddress.ZipPostcode = billingAddress.ZipPostcode?.ToUpper();
                        var billingAddressId = await db.Addresses.Insert(billingAddress, grabKey: true)
                                                       .ExecuteInsertAsync();
                        if (billingAddressId > 0)
                        {
                            if (saveNewBillingAddress)
                            {
                                billingAddress.IsStaticAddress = false;
                                billingAddress.OwnerCustomerId = order.CustomerId;
                                billingAddress.Status = EntityStatus.Active;
                                var savedBillingAddressId = await db.Addresses.Insert(billingAddress, grabKey: true)
                                                                    .ExecuteInsertAsync();
                                if (savedBillingAddressId > 0)
                                {
                                    await db.AddressOwnerCustomerAssociations
                                            .Insert(new AddressCustomerAssociation
                                                    {
                                                        AddressId = savedBillingAddressId,
                                                        CustomerId = order.CustomerId
                                                    }, grabKey: true)
                                            .ExecuteAsync();
                                }
                            }

                            order.BillingAddressId = billingAddressId;
                        }
                    }
                    else if (order.BillingAddressId > 0 &&
                             order.BillingAddress == null) //// if billing address is not provided
                    {
                        // Fallback for a billing address given only by id: copy the referenced row
                        // into a static snapshot.
                        var billingAddr = await db.Addresses.Query("Id = @Id")
                                                  .Params(new { Id = order.BillingAddressId })
                                                  .FetchAsync<Address>();

                        if (billingAddr?.Id == order.BillingAddressId)
                        {
                            billingAddr.IsStaticAddress = true;
                            billingAddr.StaticCopyOfAddressId = billingAddr.Id;
                            billingAddr.Id = 0;
                            billingAddr.IsBillingAddress = true;
                            billingAddr.IsShippingAddress = false;
                            billingAddr.IsPremiseAddress = false;
                            billingAddr.ZipPostcode = billingAddr.ZipPostcode?.ToUpper();
                            var billingAddressCopyId = await db.Addresses.Insert(billingAddr, grabKey: true)
                                             .ExecuteInsertAsync();
                            if (billingAddressCopyId > 0)
                            {
                                order.BillingAddressId = billingAddressCopyId;
                            }
                        }
                    }

                    #endregion

                    // Whatever status was passed in, a new order is stored as active with order
                    // status New.
                    order.UpdatedOnUtc = DateTime.UtcNow;
                    order.Status = EntityStatus.Active;
                    order.OrderStatus = OrderStatus.New;
                    // Item subtotals are summed from the items; discount, shipping and payment
                    // charge amounts are taken as already set on the order.
                    order.ItemsSubtotalTax = order.OrderItems.Sum(item => item.SubtotalTax);
                    order.ItemsSubtotalExclTax = order.OrderItems.Sum(item => item.SubtotalExclTax);
                    // Example for the tax side: item tax 20, item discount tax 2, shipping tax 1,
                    // shipping discount tax 0, payment charge tax 0.4, order discount tax 1.4
                    // gives 18.
                    order.OrderTotalTax = order.ItemsSubtotalTax
                                        - order.ItemLevelDiscountTax
                                        + order.ShippingCostTax
                                        - order.ShippingCostDiscountTax
                                        + order.PaymentAdditionalChargesTax
                                        - order.OrderLevelDiscountTax;
                    // Falls back to the loaded or supplied customer's tax number only if none was
                    // set earlier.
                    if (order.CustomerVatNumber.IsNullOrEmpty())
                    {
                        order.CustomerVatNumber = customer?.BusinessTaxNumber;
                    }

                    // Example: items 100, item discount 10, shipping 5, shipping discount 0,
                    // payment charges 2, order discount 7 gives 100 - 10 + 5 - 0 + 2 - 7 = 90.
                    order.OrderTotalExclTax = order.ItemsSubtotalExclTax
                                            - order.ItemLevelDiscountExclTax
                                            + order.ShippingCostExclTax
                                            - order.ShippingCostDiscountExclTax
                                            + order.PaymentAdditionalChargesExclTax
                                            - order.OrderLevelDiscountExclTax;

                    // The key returned by the insert becomes each item's OrderId; a key of 0 or
                    // less skips the items and the commit, and null is returned.
                    var orderId = await db.SalesOrders.Insert(order, grabKey: true)
                                          .ExecuteInsertAsync();

                    if (orderId > 0)
                    {
                        foreach (var item in order.OrderItems)
                        {
                            item.OrderId = orderId;
                            var orderItemId = await db.SalesOrderItems.Insert(item, grabKey: true)
                                                      .ExecuteInsertAsync();
                            // One failed item insert throws before Commit, so the order and the
                            // other items are not committed.
                            if (orderItemId <= 0)
                            {
                                throw new TorroZoDbException(
                                    "Invalid order item identified when adding to data store.");
                            }
                        }


                        transaction.Commit();

                        // Reads the order back with default options: items included, address
                        // details stripped, index checked first.
                        ret = await GetSalesOrderAsync(orderId);
                    }
                }
            }

            return ret;
        }

        return null;
    }

    /// <summary>
    /// Overwrites the order row by id and returns a fresh read that bypasses the index; null when
    /// the guard fails or no row was updated. Items and addresses are not written here.
    /// </summary>
    public static async Task<SalesOrder> UpdateSalesOrderAsync(SalesOrder order)
    {
        if (order?.Id > 0 && order.AccountId > 0 && order.CurrencyId > 0 && order.CustomerId > 0 &&
            order.OrderItems?.Count > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // Only the SalesOrders row is updated; the items on the object are used for
                    // the guard and the read-back flags, not saved.
                    var updated = await db.SalesOrders.Update(order, "Id = @Id")
                                          .ExecuteAsync();

                    // No matching row means returning before Commit, so nothing from this call is
                    // committed.
                    if (updated <= 0)
                    {
                        return null;
                    }

                    transaction.Commit();
                    // Items are always requested here, since the guard ensured at least one;
                    // address details are returned only if the caller's order carried an address
                    // with an id.
                    return await GetSalesOrderAsync(order.Id, order.OrderItems?.Count >= 0,
                        order.BillingAddress?.Id > 0 || order.ShippingAddress?.Id > 0, true);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a non-positive id. The two flags only trim what is returned; the index
    /// always holds the full order with items and addresses when this method fills it.
    /// </summary>
    public static async Task<SalesOrder> GetSalesOrderAsync(long orderId,
                                                            bool returnOrderItems = true,
                                                            bool returnAddressDetails = false,
                                                            bool skipCache = false)
    {
        SalesOrder ret = null;
        if (orderId <= 0)
        {
            return ret;
        }

        // A cache hit must have a positive id; otherwise the database path runs as on a miss.
        if (!skipCache)
        {
            ret = await PlatformIndex.GetFromIndexAsync<SalesOrder>(orderId);
            if (ret != null && ret.Id > 0)
            {
                // Trimming is applied to the object returned from the index.
                if (!returnOrderItems)
                {
                    ret.OrderItems = null;
                }

                if (!returnAddressDetails)
                {
                    ret.BillingAddress = null;
                    ret.ShippingAddress = null;
                }

                return ret;
            }
        }

        // Cache miss or skipCache: the database becomes the source of truth.
        using (var db = new DbCentre())
        {
            var order = await db.SalesOrders.Query("Id = @orderId")
                                .Params(new { orderId })
                                .FetchAsync();

            // Without items the bare order row is returned, and it is not written to the index, so
            // only full reads refresh it.
            if (!returnOrderItems)
            {
                return order;
            }


            // Only items whose status column equals 10 are loaded, sorted by product SKU, product
            // id and variant SKU.
            var items = await db.SalesOrderItems.Query(
                                    "OrderId = @orderId and Status = 10",
                                    "ProductSku, ProductId, ProductVariantSku")
                                .Params(new { orderId })
                                .FetchAsync<SalesOrderItem, SalesOrderItemCollection>();

            // The items query runs before this check, so a missing order costs one extra query and
            // then null (or the empty result) is returned.
            if ((order?.Id ?? 0) <= 0)
            {
                return order;
            }

            order.OrderItems = items;
            order.ShippingAddress = await AddressCommand.GetAddressAsync(order.ShippingAddressId);
            order.BillingAddress = await AddressCommand.GetAddressAsync(order.BillingAddressId);
            // The index receives the order with items and both addresses before any trimming, so
            // later cache hits can serve any flag combination.
            await PlatformIndex.IndexItAsync(order);
            if (!returnAddressDetails)
            {
                order.ShippingAddress = null;
                order.BillingAddress = null;
            }

            return order;
        }
    }


    /// <summary>
    /// Sets order status, record status or both on many orders in one statement; true only if every
    /// id was updated and each one reads back from the database.
    /// </summary>
    public static async Task<bool> UpdateSalesOrderStatusAsync(long[] orderIds,
                                                               OrderStatus? orderStatus = null,
                                                               EntityStatus? recordStatus = null)
    {
        // At least one id and at least one of the two statuses are needed, otherwise false without
        // touching the database.
        if (orderIds == null || orderIds.Length == 0 || (orderStatus is null && recordStatus is null))
        {
            return false;
        }

        using (var db = new DbCentre())
        {
            using (var transaction = await db.GetDbTransactionAsync())
            {
                // Maps column names to parameter names; UpdatedOnUtc is always set, and the status
                // columns are added only when a value was given.
                var keyValuePair = new Dictionary<string, string>
                {
                    {
                        "UpdatedOnUtc", "updatedOnUtc"
                    }
                };
                var updatedOn = DateTime.UtcNow;
                if (orderStatus.HasValue)
                {
                    keyValuePair.Add("OrderStatus", "orderStatus");
                }

                if (recordStatus.HasValue)
                {
                    keyValuePair.Add("Status", "recordStatus");
                }

                // The id list is joined into the where-clause, e.g. ids [5, 9] give "Id in (5,9)";
                // the anonymous object supplies the three parameter values.
                var updated = await db.SalesOrders
                                      .Update(keyValuePair, $"Id in ({string.Join(",", orderIds)})",
                                          new { orderStatus, recordStatus, updatedOnUtc = updatedOn })
                                      .ExecuteAsync();
                // Duplicate or unknown ids make the affected-row count differ from the array
                // length, which returns false before Commit.
                if (updated != orderIds.Length)
                {
                    return false;
                }

                transaction.Commit();

                var result = true;
                // Each read skips the cache, so it also rewrites the index entry with the new
                // status; one failed read makes the result false.
                foreach (var orderId in orderIds)
                {
                    result = result && (await GetSalesOrderAsync(orderId, skipCache: true))?.Id == orderId;
                }

                return result;
            }
        }
    }


    /// <summary>
    /// Returns counts and volumes of new and of completed orders for one account, in the account's
    /// default currency, or null if the account id is not positive or any lookup fails.
    /// </summary>
    public static async Task<SalesOrderSummaryReport> GetSalesOrderSummaryReportAsync(long accountId,
        DateTime? dateFrom = null,
        DateTime? dateTo = null)
    {
        if (accountId <= 0)
        {
            return null;
        }

        using (var db = new DbCentre())
        {
            // ISNULL on the date parameters turns a null bound into a comparison of the column
            // with itself, so an omitted date does not filter. Each order total is divided by its
            // rate to the base currency, e.g. 120 at a rate of 1.2 counts as 100.
            var result = await
                db.SalesOrders.FullQuery("select count(id) as TotalNewOrdersInPeriod, " +
                                         "sum((orderTotalExclTax+orderTotalTax)/currencyRateToBaseCurrency) as TotalNewOrderVolume " +
                                         "from vw_SalesOrders where status=10 " +
                                         "and createdOnUtc >= ISNULL(@dateFrom,createdOnUtc) " +
                                         "and createdOnUtc<= ISNULL(@dateTo, createdOnUtc) " +
                                         $"and accountId = @accountId")
                  .Params(new { accountId, dateFrom, dateTo })
                  .FetchAsync<SalesOrderSummaryReport>();

            // Same filters as the query above, plus a fixed orderStatus value, giving the
            // completed subset of the period.
            var results = await
                db.SalesOrders.FullQuery("select count(id) as TotalCompletedOrdersInPeriod, " +
                                         "sum((orderTotalExclTax+orderTotalTax)/currencyRateToBaseCurrency) as TotalCompletedOrderVolume " +
                                         "from vw_SalesOrders where status=10 " +
                                         "and createdOnUtc >= ISNULL(@dateFrom,createdOnUtc) " +
                                         "and createdOnUtc<= ISNULL(@dateTo, createdOnUtc) " +
                                         "and accountId = @accountId and orderStatus = 40")
                  .Params(new { accountId, dateFrom, dateTo })
                  .FetchAsync<SalesOrderSummaryReport>();

            // The account supplies the currency id and display used for the volumes.
            var account = await db.Accounts.Query(" id = @accountId")
                                  .Params(new { accountId })
                                  .FetchAsync<TorroZoAccount>();

            // All three lookups must succeed; otherwise null is returned instead of a partial
            // report.
            if (result != null && results != null && account is { Id: > 0 })
            {
                return new SalesOrderSummaryReport()
                {
                    CurrencyDisplay = account.DefaultCurrencyDisplay,
                    CurrencyId = account.DefaultCurrencyId,
                    TotalCompletedOrdersInPeriod = results.TotalCompletedOrdersInPeriod,
                    TotalCompletedOrderVolume = results.TotalCompletedOrderVolume,
                    TotalNewOrdersInPeriod = result.TotalNewOrdersInPeriod,
                    TotalNewOrderVolume = result.TotalNewOrderVolume
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a shipping method (the given one or the first eligible), keeps the rates that pass
    /// site, country and location criteria, and computes the cost excluding tax, clamped to the
    /// rate's minimum and maximum, plus tax. order.ShippingAddress is dereferenced on several
    /// paths, so callers must set it.
    /// </summary>
    public static async Task<ShippingCost> CalculateShippingCost(SalesOrder order)
    {
        using (var db = new DbCentre())
        {
            var ret = new ShippingCost();
            ShippingMethod shippingMethod;
            // With no method chosen, the first eligible method is taken and written back to the
            // order, so callers see which method was priced.
            if (order.ShippingMethodId == 0)
            {
                //// not given shipping method id. Lets see if any eligible found and apply default rate
                var eligibleShippingMethods = await ShippingMethodCommand
                                                  .GetEligibleShippingMethodsAsync(order.ShippingAddressPostcode,
                                                                                   order.AccountId,
                                                                                   order.ShippingAddress.CountryId,
                                                                                   order.AssociatedSiteId,
                                                                                   order.SalesChannelId);

                if (eligibleShippingMethods.Count == 0)
                {
                    return ret; //// no eligible shipping method
                }

                // Eligible methods are used in the order the lookup returns them; no ranking is
                // done here.
                shippingMethod = eligibleShippingMethods.FirstOrDefault();
                order.ShippingMethodId = shippingMethod.Id;
                order.ShippingMethodName = shippingMethod.Name;
            }
            else
            {
                // A given method id is loaded directly and not re-checked against eligibility.
                shippingMethod = await
                                     ShippingMethodCommand.GetShippingMethodAsync(order.ShippingMethodId);
            }

            // These two calculation types give a zero cost with no tax, returned as an empty
            // ShippingCost.
            if (shippingMethod.RateCalculationType == ShippingRateCalculationType.NoShippingCost
              ||
              shippingMethod.RateCalculationType ==
              ShippingRateCalculationType.NotYetDefined)
            {
                return ret; //// no shipping cost as none of the item to be shipped
            }
            else //// start evaluating order rate groups
            {
                var rateGroups = new ShippingRateGroupCollection();
                // Distinct positive rate group ids across the items; items with group 0 use no
                // group.
                var gids = order.OrderItems.Where(p => p.ShippingRateGroupId > 0)
                                .Select(p => p.ShippingRateGroupId).Distinct().ToArray();

                var qry = "";
                if (gids.Length > 0)
                {
                    // Rate groups are loaded only if at least one item names one; otherwise the
                    // collection stays empty.
                    qry = $"select * from ShippingRateGroups where Id in ({string.Join(',', gids)})";
                    rateGroups = await db.ShippingRateGroups.FullQuery(qry).FetchAsync<ShippingRateGroup, ShippingRateGroupCollection>();
                }

                var excludes = new List<long>();
                var includes = new List<long>();

                // Rates for the method are those without a group plus those for the items' groups,
                // e.g. groups [3, 7] add " or RateGroupId in (3,7))".
                var qryStr = $"select * from ShippingRates where Status=10 and ShippingMethodId=@ShippingMethodId " +
                             $"and (RateGroupId is null";
                if (gids.Length > 0)
                {
                    qryStr += $" or RateGroupId in ({string.Join(',', gids)}))";
                }
                else
                {
                    qryStr += ")";
                }

                var rates = await db.ShippingRates.FullQuery(qryStr)
                                    .Params(new { ShippingMethodId = shippingMethod.Id })
                                    .FetchAsync<ShippingRate, ShippingRateCollection>();

                // Locations stay empty unless a postcode is present and geocoding returns a
                // result, in which case the location criteria below match nothing.
                IEnumerable<AddressLocation> locations = new AddressLocationCollection();
                if (order.ShippingAddressPostcode.IsNotNullOrEmpty())
                {
                    // The geocoding input is the trimmed postcode plus the country name when
                    // known, e.g. "AB1 2CD, countryName".
                    String str = order.ShippingAddressPostcode.Trim() ?? "";
                    String? countryName = order.ShippingAddressCountry;
                    if (String.IsNullOrEmpty(countryName)
                     && order.ShippingAddress.CountryId > 0)
                    {
                        //// country name not mapped in order
                        var c = await db.Countries.Query(" Id=@Id").Params(new { Id = order.ShippingAddress.CountryId })
                                        .FetchAsync();
                        if (c != null)
                        {
                            countryName = c.Name;
                        }
                    }

                    // The country name comes from the order, or from the countries table through
                    // the address's CountryId.
                    if (countryName.IsNotNullOrEmpty())
                    {
                        str = $"{str}, {countryName}";
                    }


                    //// location resolution needed
                    var g = await GeocodingUtils.GetGeoAddressAsync(OeCore.Instance.GoogleMapApiKey, str);

                    // Region, county and town names from the geocoder are matched against location
                    // short names in the address's country.
                    if (g != null)
                    {
                        var countryFullname = g.CountryFullName;
                        var countryLv1 = g.RegionStateFullName;
                        var countryLv2 = g.CountyProvinceFullName;
                        var countryTown = g.TownCityFullName;

                        // A missing CountryId is filled from the geocoded country's full name, and
                        // this write changes the order's address.
                        if (order.ShippingAddress.CountryId == 0)
                        {
                            var c = await db.Countries.Query(" Name=@Name").Params(new { Name = countryFullname })
                                            .FetchAsync();
                            if (c != null)
                            {
                                order.ShippingAddress.CountryId = c.Id;
                            }
                        }

                        // Apostrophes are removed and the names joined for an SQL IN list; a null
                        // name becomes an empty entry, and the trim drops quotes and commas left
                        // at the ends, e.g. "A", "B", null gives "A','B".
                        var locstr = String.Join("','",
                                                 new[] { countryLv1, countryLv2, countryTown }
                                                     .Select(p => p?.Replace("'", "")))
                                           .Trim('\'', ',');
                        // Apostrophes are stripped from ShortName as well, so names with and
                        // without them compare equal.
                        qry =
                            "select * from AddressLocations where countryId=@countryId and Status=10  and REPLACE(ShortName,'''','') in ('" +
                            locstr + "')";

                        locations = await db.AddressLocations.FullQuery(qry)
                                            .Params(new { countryId = order.ShippingAddress.CountryId, listtext = locstr})
                                            .FetchAsync<AddressLocation, AddressLocationCollection>();
                    }
                }

                // Ids of the matched locations, used by the location criteria.
                var location_ids = locations.Select(p => p.Id).ToList();

                // Each rate with criteria can land in excludes, includes or both; rates without
                // criteria are in neither list.
                rates.ForEach(o =>
                {
                    if (o.ShippingRateCriteria is { } criteria)
                    {
                        //// evaluate for site criteria
                        if (criteria.ExcludeSiteIds is not null
                         && criteria.ExcludeSiteIds.Contains(order.AssociatedSiteId))
                        {
                            //// excluded due to site
                            excludes.Add(o.Id);
                        }

                        // Site limits apply only when the order has a site; a rate limited to
                        // other sites is excluded, and one listing this site is included.
                        if (order.AssociatedSiteId > 0)
                        {
                            //// evaluate for site criteria
                            if (criteria.LimitedToSiteIds is not null
                             && criteria.LimitedToSiteIds.Count > 0)
                            {
                                if (!criteria.LimitedToSiteIds.Contains(order.AssociatedSiteId))
                                {
                                    //// excluded due to site
                                    excludes.Add(o.Id);
                                }
                                else
                                {
                                    includes.Add(o.Id);
                                }
                            }
                        }

                        //// evaluate for country criteria
                        if (criteria.ExcludeCountryIds is not null
                         && criteria.ExcludeCountryIds.Contains(order.ShippingAddress.CountryId))
                        {
                            //// excluded due to country
                            excludes.Add(o.Id);
                        }

                        // Country limits follow the same rule as site limits and apply only when
                        // the address has a country id.
                        if (order.ShippingAddress.CountryId > 0)
                        {
                            //// evaluate for country criteria
                            if (criteria.LimitedToCountryIds is not null
                             && criteria.LimitedToCountryIds.Count > 0)
                            {
                                if (!criteria.LimitedToCountryIds.Contains(order.ShippingAddress.CountryId))
                                {
                                    //// excluded due to country
                                    excludes.Add(o.Id);
                                }
                                else
                                {
                                    includes.Add(o.Id);
                                }
                            }
                        }

                        //// evaluate for Location criteria  ---excluded location list
                        if (criteria.ExcludeAddressLocationIds != null)
                        {
                            // Matching any excluded location excludes the rate.
                            if (criteria.ExcludeAddressLocationIds.Any(x => location_ids.Contains(x)))
                            {
                                excludes.Add(o.Id);
                            }
                        }

                        //// evaluate for Location criteria --included location list
                        if (criteria.LimitedToAddressLocationIds is not null
                            && location_ids.Count > 0
                            && criteria.LimitedToAddressLocationIds.Count > 0)
                        {
                            // Location limits are checked only when at least one location was
                            // resolved; then a rate is included if any listed location matched,
                            // and excluded otherwise.
                            if (!criteria.LimitedToAddressLocationIds.Any(x => location_ids.Contains(x)))
                            {
                                //// excluded as none of the location listed in the criteria matches
                                excludes.Add(o.Id);
                            }
                            else
                            {
                                includes.Add(o.Id);
                            }
                        }
                    }
                });

                // Exclusion wins: a rate in both lists is removed here before the include filter
                // runs.
                rates.RemoveAll(p => excludes.Contains(p.Id));

                // Once any rate was explicitly included, every rate not included is dropped,
                // including rates with no criteria. Example: rates 1 (no criteria) and 2 (limited
                // to the order's country) leave only rate 2.
                if (includes.Count > 0)
                {
                    rates.RemoveAll(p => !includes.Contains(p.Id));
                }

                if (rates.Count == 0) //// no eligible postage rate
                {
                    return ret;
                }

                // Among the remaining rates the highest Rate is used.
                var selectedShippingRate = rates.OrderByDescending(p => p.Rate).FirstOrDefault();


                // Standard pricing is used when no item has a rate group, or when none of the
                // remaining rates belongs to a group.
                if (order.OrderItems.All(p => p.ShippingRateGroupId == 0) || rates.Exists(p => p.RateGroupId > 0) == false)
                {
                    //// all items not require rate group computation or rates not found for any groups
                    //// lets calculate using standard computation of postage price

                    var totalOrderValue = order.OrderItems.Sum(p => p.SubtotalExclTax);
                    // The item total is the sum of item subtotals excluding tax, and only
                    // RateTotalPriceOfItems uses it.
                    if (shippingMethod.RateCalculationType == ShippingRateCalculationType.FixedRatePerOrder)
                    {
                        ret = new ShippingCost()
                        {
                            TotalExclTax = selectedShippingRate.Rate
                        };
                    }
                    else if (shippingMethod.RateCalculationType == ShippingRateCalculationType.RateTotalPriceOfItems)
                    {
                        // Rate acts as a fraction of the item total, e.g. 200 × 0.05 = 10.
                        ret = new ShippingCost()
                        {
                            TotalExclTax = totalOrderValue * selectedShippingRate.Rate
                        };
                    }
                    else if (shippingMethod.RateCalculationType == ShippingRateCalculationType.WeightBased)
                    {
                        // This type multiplies the summed item quantities by the rate, e.g.
                        // quantities 2 and 3 at rate 1.5 give 7.5.
                        ret = new ShippingCost()
                        {
                            TotalExclTax = order.OrderItems.Sum(p => p.Quantity) * selectedShippingRate.Rate
                        };
                    }
                    else if (shippingMethod.RateCalculationType == ShippingRateCalculationType.RatePerItem)
                    {
                        // Counts order lines, not units: two lines of five units each at rate 4
                        // give 8.
                        ret = new ShippingCost()
                        {
                            TotalExclTax = order.OrderItems.Count * selectedShippingRate.Rate
                        };
                    }
                    else if (shippingMethod.RateCalculationType == ShippingRateCalculationType.FixedRatePerOrder_PerSize)
                    {
                        ret = new ShippingCost()
                        {
                            TotalExclTax = selectedShippingRate.Rate
                        };
                    }
                    else
                    {
                        // Any other calculation type gives zero before the min/max clamp, so a
                        // minimum per order can still apply.
                        ret = new ShippingCost()
                        {
                            TotalExclTax = 0M
                        };
                    }
                }
                else if (rateGroups.Count >= 0) ////calculate shipping cost with shipping rate group
                {
                    // Only rates tied to a rate group stay on this path, and the highest of them
                    // sets the price.
                    rates.RemoveAll(p => p.RateGroupId == 0);
                    selectedShippingRate = rates.OrderByDescending(p => p.Rate).First();

                    // The group with the largest base volume is the default and the unit every
                    // item is converted into; First throws if no groups were loaded.
                    var defaultRateGroup = rateGroups.OrderByDescending(p => p.RateCalculationBaseVolume).First();

                    //// greedy rule to pick shipping rate group with highest matching rate and rate calculation base
                    var selectedRateGroup = rates.Join(rateGroups,
                                                       a => a.RateGroupId,
                                                       b => b.Id,
                                                       (x, y) => new
                                                       {
                                                           x, y
                                                       })
                                                 .OrderByDescending(p => p.x.Rate)
                                                 .ThenByDescending(p => p.y.RateCalculationBaseVolume)
                                                 .Select(p => p.y)
                                                 .First();


                    #region re compute quantity based on rateGroup base volume and add up as per each item

                    // Items with group 0 use the default group. An item whose group id is not
                    // among the loaded groups makes First throw.
                    decimal totalWeight = 0;
                    foreach (var item in order.OrderItems)
                    {
                        //// Bring quantity to the system's weight unit
                        var shippingRateGroup = item.ShippingRateGroupId == 0
                            ? defaultRateGroup
                            : rateGroups.First(p => p.Id == item.ShippingRateGroupId);

                        // Quantity is rescaled from its group's base volume into the default
                        // group's base volume.
                        decimal qty = item.Quantity / shippingRateGroup.RateCalculationBaseVolume
                                    * defaultRateGroup.RateCalculationBaseVolume;
                        // Truncates to two decimals and then rounds up to a whole unit, e.g. 1.234
                        // becomes 1.23 and then adds 2 to the total.
                        qty = Math.Floor(qty * 100) / 100;
                        totalWeight += Math.Ceiling(qty);
                    }

                    // Example: total 3000 in default units with a selected group base of 500 gives
                    // 6 base quantities; at rate 2.5 the cost is 15.
                    decimal totalBaseQty = totalWeight / selectedRateGroup.RateCalculationBaseVolume;

                    /// Apply UOM Rounding of Quantity to avoid extraneous fractions
                    if (defaultRateGroup.QuantityRounding ==
                        ShippingRateCalculationRounding.RoundUp)
                    {
                        // The rounding rule comes from the default group, not from the selected
                        // group.
                        totalBaseQty = Math.Ceiling(totalBaseQty);
                    }
                    else if (defaultRateGroup.QuantityRounding ==
                             ShippingRateCalculationRounding.RoundNearest)
                    {
                        totalBaseQty = Math.Round(totalBaseQty);
                    }
                    else if (defaultRateGroup.QuantityRounding ==
                             ShippingRateCalculationRounding.RoundDown)
                    {
                        totalBaseQty = Math.Floor(totalBaseQty);
                    }

                    // Cost is the rounded base quantity times the selected rate's Rate.
                    ret.TotalExclTax += totalBaseQty * selectedShippingRate.Rate;

                    #endregion
                }

                // A positive maximum caps the cost and a positive minimum raises it, e.g. max 20
                // turns 25 into 20. Only one of the two is applied, the max being checked first.
                if (selectedShippingRate.MaxRateTotalPerOrder > 0
                 && ret.TotalExclTax > selectedShippingRate.MaxRateTotalPerOrder)
                {
                    ret.TotalExclTax = selectedShippingRate.MaxRateTotalPerOrder;
                }
                else if (selectedShippingRate.MinRateTotalPerOrder > 0
                      && ret.TotalExclTax < selectedShippingRate.MinRateTotalPerOrder)
                {
                    ret.TotalExclTax = selectedShippingRate.MinRateTotalPerOrder;
                }

                // Tax is the clamped amount times the selected rate's TaxRate, e.g. 20 × 0.2 = 4.
                ret.Tax = ret.TotalExclTax * selectedShippingRate.TaxRate;

                return ret;
            }
        }
    }

    /// <summary>
    /// Used by the order search to choose an exact email phrase match over a free-text match.
    /// </summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        var regex = "^[\\w.-]+@([\\w-]+\\.)+[\\w-]{2,4}$";

        if (Regex.IsMatch(email, regex))
            return true;
        return false;
    }

    /// <summary>
    /// Builds two matching forms of one filter set: an SQL where-clause with named parameters and
    /// an index search descriptor with terms, paging and sort. GetSalesOrdersAsync uses whichever
    /// source answers.
    /// </summary>
    private static TorroZoEntitySearchDbQuery<SalesOrder> BuildSalesOrderSearchQueryAsync(SalesOrderQuery filters)
    {
        // ParamInput holds the SQL parameter values, taken from the filters when this object is
        // built, before NameKeywords is trimmed below.
        var dbEsQuery = new TorroZoEntitySearchDbQuery<SalesOrder>()
        {
            Query = string.Empty,
            EsQueryDescriptor = new QueryContainerDescriptor<SalesOrder>(),
            EsQueryContainer = new QueryContainer(),
            EsQuerySorts = new List<ISort>(),
            ParamInput = new Dictionary<String, Object>()
            {
                {
                    "Status", (int)EntityStatus.Active
                },
                {
                    "AccountId", filters.AccountId
                },
                {
                    "NameKeywords", filters.NameKeywords
                },
                {
                    "createdOnUtcFrom", filters.DateFrom
                },
                {
                    "createdOnUtcTo", filters.DateTo
                },
                {
                    "customerId", filters.CustomerId
                },
                {
                    "orderStatus", filters.OrderStatus
                },
                {
                    "status", filters.Status
                }
            }
        };

        // The index name is derived from the SalesOrder type.
        dbEsQuery.EsSearchDescriptor = new SearchDescriptor<SalesOrder>()
                                      .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(SalesOrder)));

        // " 1=1" lets every later clause begin with "and" when no status filter replaces it.
        dbEsQuery.Query = " 1=1";
        // Index paging skips PageIndex × PageSize hits, e.g. page 2 with size 25 starts at 50; SQL
        // paging is applied separately by the caller.
        if (filters.PageIndex >= 0 && filters.PageSize > 0)
        {
            dbEsQuery.EsSearchDescriptor = dbEsQuery.EsSearchDescriptor.Size(filters.PageSize)
                                                    .From(filters.PageIndex * filters.PageSize);
        }

        // This assignment replaces " 1=1", so it must come before all the appending clauses.
        if (filters.Status is not null)
        {
            dbEsQuery.Query = " status = @status ";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.Term(c => c.Status, (int)filters.Status);
        }

        if (filters.OrderStatus is not null)
        {
            dbEsQuery.Query += " and orderStatus = @OrderStatus ";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.Term(c => c.OrderStatus,(int)filters.OrderStatus);
        }

        if (filters.AccountId > 0)
        {
            dbEsQuery.Query += " and accountId = @AccountId";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.Term(c => c.AccountId, filters.AccountId);
        }


        // Keywords are interpreted in order: all digits search by order id, an address ending in
        // .com searches the email exactly, and anything else does a partial name or email match.
        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            filters.NameKeywords = filters.NameKeywords.Trim();
            // The digits-only check makes long.Parse valid, though a number too large for a long
            // still throws.
            if (Regex.IsMatch(filters.NameKeywords, @"^\d+$") == true)
            {
                dbEsQuery.Query += " and Id=@NameKeywords";
                dbEsQuery.EsQueryContainer &=
                    dbEsQuery.EsQueryDescriptor.Term(c => c.Id, long.Parse(filters.NameKeywords));
            }
            else if (Regex.IsMatch(filters.NameKeywords.Trim(),
                                   @"^\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.com\b$", RegexOptions.IgnoreCase))
            {
                // Here the index uses an exact term on the email field while SQL uses equality.
                dbEsQuery.Query += " and CustomerEmail = @NameKeywords";
                dbEsQuery.EsQueryContainer &=
                    dbEsQuery.EsQueryDescriptor.Term(f => f.CustomerEmail, filters.NameKeywords);
            }
            else
            {
                // SQL gets a substring LIKE on name or email; the index gets a keyword-analysed
                // phrase match for other valid emails and a multi-field match otherwise.
                dbEsQuery.Query += " and (CustomerName like '%' + @NameKeywords + '%' or CustomerEmail like '%' + @NameKeywords + '%')";

                if (IsValidEmail(filters.NameKeywords))
                {
                    dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.MatchPhrase(m =>
                        m.Field(f => f.CustomerEmail).Boost(2).Analyzer("keyword").Query(filters.NameKeywords));
                }
                else
                {
                    dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.MultiMatch(m => m.Fields(f => f.Fields("customerName", "customerEmail")).Query(filters.NameKeywords));
                }
            }
        }

        if (filters.CustomerId > 0)
        {
            dbEsQuery.Query += " and customerId = @CustomerId ";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.Term(c => c.CustomerId, filters.CustomerId);
        }

        // Dates are sent to the index at second precision, e.g. 2020-01-02T03:04:05; SQL compares
        // with the full parameter value.
        if (filters.DateFrom.IsValidSqlDateTime())
        {
            dbEsQuery.Query += " and createdOnUtc >= @createdOnUtcFrom";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.DateRange(d => d.Field(prod => prod.CreatedOnUtc)
                                                   .GreaterThanOrEquals(
                                                       DateMath.FromString(
                                                           $"{filters.DateFrom:yyyy-MM-ddTHH:mm:ss}")));
        }

        if (filters.DateTo.IsValidSqlDateTime())
        {
            dbEsQuery.Query += " and createdOnUtc <= @createdOnUtcTo";
            dbEsQuery.EsQueryContainer &= dbEsQuery.EsQueryDescriptor.DateRange(d => d.Field(prod => prod.CreatedOnUtc)
                                                   .LessThanOrEquals(
                                                       DateMath.FromString($"{filters.DateTo:yyyy-MM-ddTHH:mm:ss}")));
        }

        // Newest first by id on both paths; the index sort is added to EsQuerySorts and applied
        // below.
        dbEsQuery.OrderBy = "Id desc";
        dbEsQuery.SortRequiredColumns = "Id";
        dbEsQuery.EsQuerySorts.Add(new FieldSort
        {
            Field = "id",
            Order = SortOrder.Descending
        });

        // The sort lambda reads EsQuerySorts, so sorts added to it before this point are the ones
        // applied.
        dbEsQuery.EsSearchDescriptor = dbEsQuery.EsSearchDescriptor.Query(q => dbEsQuery.EsQueryContainer)
                                                .Sort(ds =>
                                                {
                                                    foreach (var so in dbEsQuery.EsQuerySorts)
                                                    {
                                                        if (so.Order == SortOrder.Ascending)
                                                        {
                                                            ds.Ascending(so.SortKey);
                                                        }
                                                        else
                                                        {
                                                            ds.Descending(so.SortKey);
                                                        }
                                                    }

                                                    return ds;
                                                });

        return dbEsQuery;
    }

    /// <summary>
    /// Copies the hits into a new collection; null or empty input yields an empty collection.
    /// </summary>
    private static SalesOrderCollection ResponseDataCleanUp(IEnumerable<SalesOrder> data)
    {
        var retData = new SalesOrderCollection();
        var dataList = data?.ToList();
        if (!(dataList?.Count > 0))
        {
            return retData;
        }

        retData.AddRange(dataList);
        return retData;
    }

    /// <summary>
    /// Lists orders for one account, from the index unless SkipCache is set or the index response
    /// is not valid, and otherwise from the database with the same filters.
    /// </summary>
    public static async Task<SalesOrderCollection> GetSalesOrdersAsync(SalesOrderQuery filters)
    {
        var retResult = new SalesOrderCollection();

        if (filters.AccountId <= 0)
        {
            return retResult;
        }

        var esQuery = BuildSalesOrderSearchQueryAsync(filters);

        // TotalRecordsCount is set only from the index; the database path returns what the
        // paginated fetch provides.
        if (filters.SkipCache == false)
        {
            var searchResult =
                await OeCore.Instance.Elastic.SearchAsync<SalesOrder>(esQuery.EsSearchDescriptor);
            if (searchResult.IsValid)
            {
                retResult.TotalRecordsCount = searchResult.Total;
                retResult.AddRange(ResponseDataCleanUp(searchResult.Documents));
                return retResult;
            }
        }

        // The where-clause, order and parameters are the SQL half of the built query; PageIndex
        // and PageSize go to the pagination helper.
        using (var db = new DbCentre())
        {
            retResult = await db.SalesOrders.Query($"{esQuery.Query}")
                                .Paginated(filters.PageIndex, filters.PageSize, esQuery.OrderBy)
                                .Params(esQuery.ParamInput)
                                .FetchAsync<SalesOrder, SalesOrderCollection>();
        }

        return retResult;
    }
}

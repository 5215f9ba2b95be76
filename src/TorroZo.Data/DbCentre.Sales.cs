/*
 * Adds to DbCentre the query objects for sales orders, quotes, their items, sales channels and
 * their categories, and payment transactions, methods and solutions, each bound to a named table.
 */
using TorroZo.Common.Payments;
using TorroZo.Common.Sales;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<SalesOrder> SalesOrders => new(this, "SalesOrders");
    public RestmeDbQuery<SalesOrderItem> SalesOrderItems => new(this, "SalesOrderItems");
    /// <summary>
    /// Quote and QuoteItem map to the SalesQuotes and SalesQuoteItems tables.
    /// </summary>
    public RestmeDbQuery<Quote> SalesQuotes => new(this, "SalesQuotes");
    public RestmeDbQuery<QuoteItem> SalesQuoteItems => new(this, "SalesQuoteItems");
    public RestmeDbQuery<SalesChannel> SalesChannels => new(this, "SalesChannels");
    public RestmeDbQuery<SalesChannelCategory> SalesChannelCategories => new(this, "SalesChannelCategories");
    public RestmeDbQuery<PaymentTransaction> PaymentTransactions => new(this, "PaymentTransactions");
    public RestmeDbQuery<PaymentMethod> PaymentMethods => new(this, "PaymentMethods");
    public RestmeDbQuery<PaymentSolution> PaymentSolutions => new(this, "PaymentSolutions");
}

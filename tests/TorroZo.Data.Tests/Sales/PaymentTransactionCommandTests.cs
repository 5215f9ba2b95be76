/*
 * Checks an account's payment transactions: creation with a recorded creation time, update and
 * deletion. Listing is filtered by customer, payment status, creation time and record status.
 * Deleting does not remove the row, because afterwards the transaction is listed only when
 * Inactive records are asked for. A random account id keeps each run's transactions apart.
 */
using TorroZo.Common.Payments;
using TorroZo.Data.Payments;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class PaymentTransactionCommandTests
{
    [Fact]
    public async Task Transactions_are_created_listed_by_status_updated_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Task<PaymentTransaction> Create(long customer, PaymentStatus status) => PaymentTransactionCommand.CreateNewTransactionAsync(
            new() { AccountId = account, CurrencyId = 1, CustomerId = customer, PaymentStatus = status, Status = EntityStatus.Active });
        var paid = await Create(5, (PaymentStatus)20);
        var pending = await Create(6, (PaymentStatus)10);
        // The creation time is set on creation, so the test only checks that it is recent.
        Assert.True(paid.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-5));

        // The default listing puts the transaction created later first.
        Assert.Equal([pending.Id, paid.Id], (await PaymentTransactionCommand.GetTransactionsAsync(0, 0, account)).Select(t => t.Id));
        Assert.Equal([pending.Id], (await PaymentTransactionCommand.GetTransactionsAsync(0, 0, account, customerId: 6)).Select(t => t.Id));
        // The payment status filter and a creation time within the last hour must both hold.
        Assert.Equal([paid.Id], (await PaymentTransactionCommand.GetTransactionsAsync(0, 0, account,
            paymentStatuses: [(PaymentStatus)20], createdOnUtcFrom: DateTime.UtcNow.AddHours(-1))).Select(t => t.Id));

        pending.PaymentStatus = (PaymentStatus)20;
        // The update returns the new payment status.
        Assert.Equal((PaymentStatus)20, (await PaymentTransactionCommand.UpdateTransactionAsync(pending)).PaymentStatus);
        Assert.True(await PaymentTransactionCommand.DeleteTransactionAsync(paid.Id));
        Assert.Equal([pending.Id], (await PaymentTransactionCommand.GetTransactionsAsync(0, 0, account)).Select(t => t.Id));
        // The deleted transaction is still stored and appears only under the Inactive record
        // status.
        Assert.Equal([paid.Id], (await PaymentTransactionCommand.GetTransactionsAsync(0, 0, account,
            entityStatuses: [EntityStatus.Inactive])).Select(t => t.Id));
    }

    [Fact]
    public async Task A_transaction_without_customer_is_not_stored()
    {
        // Without a customer nothing is stored. Deleting id 0 returns false, and account 0 lists
        // nothing.
        Assert.Null(await PaymentTransactionCommand.CreateNewTransactionAsync(new() { AccountId = 5, CurrencyId = 1 }));
        Assert.False(await PaymentTransactionCommand.DeleteTransactionAsync(0));
        Assert.Empty(await PaymentTransactionCommand.GetTransactionsAsync(0, 0, 0));
    }
}

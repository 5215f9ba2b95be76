/*
 * Creates, reads, updates, soft-deletes and pages payment transactions. Each write runs inside a
 * DbCentre transaction. After Commit, a transaction linked to a sales order causes that order to
 * be reloaded through SalesOrderCommand. The transaction is then reread with the PlatformIndex
 * lookup bypassed. GetTransactionAsync checks PlatformIndex first, falls back to the database and
 * stores whatever row it finds, so every write leaves a fresh entry behind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Payments;
using TorroZo.Restme.Dapper;
using TorroZo.Data.Sales;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Payments;

public static class PaymentTransactionCommand
{
    public static async Task<PaymentTransaction> CreateNewTransactionAsync(PaymentTransaction paymentTransaction)
    {
        // Account, currency and customer ids must all be positive; a null argument fails the first
        // test through the null-conditional and yields null.
        if (!(paymentTransaction?.AccountId > 0) || paymentTransaction.CurrencyId <= 0 || paymentTransaction.CustomerId <= 0) return null;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var newId = await db.PaymentTransactions.Insert(paymentTransaction).ExecuteInsertAsync();
        // Returning here skips Commit, so a failed insert never commits the transaction.
        if (newId <= 0) return null;
        transaction.Commit();
        if (paymentTransaction.SalesOrderId > 0) await RefreshOrderCache(paymentTransaction.SalesOrderId);
        // skipCache is set so the new row is read from the database and then stored in
        // PlatformIndex.
        return await GetTransactionAsync(newId, true);
    }

    private static async Task RefreshOrderCache(long orderId)
    {
        if (orderId <= 0) return;
        await SalesOrderCommand.GetSalesOrderAsync(orderId, true, false, true);
    }

    public static async Task<PaymentTransaction> GetTransactionAsync(long transId, bool skipCache = false)
    {
        if (transId <= 0) return null;
        // skipCache only bypasses the index read; a row found in the database is still indexed
        // afterwards.
        var result = skipCache
            ? null
            : await PlatformIndex.GetFromIndexAsync<PaymentTransaction>(transId);
        // A cached entry is used only when its Id equals the requested id; anything else falls
        // through to the database.
        if (result?.Id == transId) return result;
        using var db = new DbCentre();
        result = await db.PaymentTransactions.Query("Id = @transId").Params(new { transId })
            .FetchAsync<PaymentTransaction>();
        // Only a matching row is indexed, so a missing id never leaves a null entry.
        if (result?.Id == transId) await PlatformIndex.IndexItAsync(result);
        return result;
    }

    public static async Task<PaymentTransaction> UpdateTransactionAsync(PaymentTransaction paymentTransaction)
    {
        if (!(paymentTransaction?.Id > 0)) return null;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // The update matches on the object's own Id property through @Id, and updates nothing when
        // no row has that id.
        var updated = await db.PaymentTransactions.Update(paymentTransaction, "Id = @Id").ExecuteAsync();
        if (updated <= 0) return null;

        transaction.Commit();
        if (paymentTransaction.SalesOrderId > 0) await RefreshOrderCache(paymentTransaction.SalesOrderId);
        return await GetTransactionAsync(paymentTransaction.Id, true);
    }

    public static async Task<bool> DeleteTransactionAsync(long transId)
    {
        if (transId <= 0) return false;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // This check may be answered from PlatformIndex and runs on its own connection, apart from
        // the transaction opened above.
        var trans = await GetTransactionAsync(transId);
        if (trans?.Id == transId)
        {
            // Soft delete: the row stays in place and only its Status column is set to
            // EntityStatus.Inactive.
            var deleted = await db.PaymentTransactions.Update(
                new Dictionary<string, string> { { "Status", "Status" } }, "Id = @transId",
                new
                {
                    transId = transId,
                    Status = EntityStatus.Inactive
                }).ExecuteAsync() > 0;
            if (!deleted) return false;
            transaction.Commit();
            if (trans.SalesOrderId > 0) await RefreshOrderCache(trans.SalesOrderId);
        }

        // The result comes from a fresh read: true only when the row now reads Inactive, and false
        // for an unknown id.
        var result = await GetTransactionAsync(transId, true);
        return result?.Status == EntityStatus.Inactive;
    }

    public static async Task<PaymentTransactionCollection> GetTransactionsAsync(int pageIndex, int pageSize,
        long accountId, long customerId = 0, long salesOrderId = 0,
        long paymentMethodId = 0, long paymentSolutionId = 0, long currencyId = 0,
        PaymentStatus[] paymentStatuses = null, EntityStatus[] entityStatuses = null,
        DateTime? createdOnUtcFrom = null, DateTime? createdOnUtcTo = null, DateTime? updatedOnUtcFrom = null,
        DateTime? updatedOnUtcTo = null, string orderBy = null)
    {
        // Results are always scoped to one account; a non-positive account id returns an empty
        // collection.
        if (accountId <= 0) return new PaymentTransactionCollection();
        using var db = new DbCentre();
        var whereClause = " accountId = @accountId";
        if (customerId > 0) whereClause += "  and customerId = @customerId";
        if (salesOrderId > 0) whereClause += "  and salesOrderId = @salesOrderId";
        if (paymentMethodId > 0) whereClause += "  and paymentMethodId = @paymentMethodId";
        if (paymentSolutionId > 0) whereClause += "  and paymentSolutionId = @paymentSolutionId";
        if (currencyId > 0) whereClause += "  and CurrencyId=@currencyId";
        if (paymentStatuses?.Length > 0)
            whereClause += "  and paymentStatus in (" + string.Join(",", paymentStatuses.Select(item => (int)item)) +
                           ")";
        // When no entity statuses are given, only rows with status 10 are listed.
        if (entityStatuses?.Length > 0)
            whereClause += " and status in (" + string.Join(",", entityStatuses.Select(item => (int)item)) + ")";
        else
            whereClause += " and status = 10";
        // Date bounds are inclusive and added only when valid; an invalid bound adds no clause and
        // is bound as null below.
        if (createdOnUtcFrom.IsValidSqlDateTime()) whereClause += "  and createdOnUtc >= @createdOnUtcFrom";
        if (createdOnUtcTo.IsValidSqlDateTime()) whereClause += "  and createdOnUtc <= @createdOnUtcTo";
        if (updatedOnUtcFrom.IsValidSqlDateTime()) whereClause += "  and updatedOnUtc >= @updatedOnUtcFrom";
        if (updatedOnUtcTo.IsValidSqlDateTime()) whereClause += "  and updatedOnUtc <= @updatedOnUtcTo";
        // The sort is always newest id first, whatever orderBy was passed.
        orderBy = "id desc";

        // Filters left at 0 are still bound as parameters, but no clause refers to them, so they
        // have no effect.
        return await db.PaymentTransactions.Query(whereClause).Params(new
            {
                accountId, customerId,
                salesOrderId, paymentMethodId, paymentSolutionId, currencyId, createdOnUtcFrom = createdOnUtcFrom.IsValidSqlDateTime() ? createdOnUtcFrom : null,
                createdOnUtcTo = createdOnUtcTo.IsValidSqlDateTime() ? createdOnUtcTo : null,
                updatedOnUtcFrom = updatedOnUtcFrom.IsValidSqlDateTime() ? updatedOnUtcFrom : null,
                updatedOnUtcTo = updatedOnUtcTo.IsValidSqlDateTime() ? updatedOnUtcTo : null
            }).Paginated(pageIndex, pageSize, orderBy)
            .FetchAsync<PaymentTransaction, PaymentTransactionCollection>();
    }
}

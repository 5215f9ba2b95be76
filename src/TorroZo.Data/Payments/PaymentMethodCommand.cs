/*
 * Reads and writes payment method rows, each method opening its own DbCentre connection and
 * disposing it on return. Writes run inside a transaction that is committed only after the insert
 * or update reports success. The stored row is then read back through GetPaymentMethodAsync on a
 * fresh connection, so callers get what the database holds. Invalid ids or missing required fields
 * return an empty collection or null without touching the database.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Payments;
using TorroZo.Restme.Dapper;


namespace TorroZo.Data.Payments
{
    public class PaymentMethodCommand
    {
        public static async Task<PaymentMethodCollection> GetPaymentMethodsAsync(int pageIndex, int pageSize, long vendorAccountId,
            long customerId = 0)
        {
            if (vendorAccountId <= 0)
            {
                return new PaymentMethodCollection();
            }

            using var db = new DbCentre();
            var queryWhere = " VendorAccountId = @vendorAccountId";
            // Both parameters are always bound, but the customer filter is added only for a
            // positive id, so customerId 0 returns every method of the vendor.
            if (customerId > 0)
            {
                queryWhere += " and CustomerId = @customerId";
            }

            return await db.PaymentMethods.Query(queryWhere)
                .Params(new { vendorAccountId, customerId })
                .Paginated(pageIndex, pageSize, " id desc")
                .FetchAsync<PaymentMethod, PaymentMethodCollection>();
        }

        public static async Task<PaymentMethod> GetPaymentMethodAsync(long paymentMethodId)
        {
            if (paymentMethodId <= 0)
            {
                return null;
            }

            using var db = new DbCentre();
            return await db.PaymentMethods.Query("Id = @paymentMethodId")
                .Params(new { paymentMethodId }).FetchAsync<PaymentMethod>();
        }

        public static async Task<PaymentMethod> CreatePaymentMethodAsync(PaymentMethod paymentMethod)
        {
            // A null argument makes the lifted comparison null, which is not greater than 0, so
            // the negation sends it here too.
            if (!(paymentMethod?.CustomerId > 0) || paymentMethod.VendorAccountId <= 0 || paymentMethod.PaymentSolutionId <= 0)
            {
                return null;
            }

            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            var result = await db.PaymentMethods.Insert(paymentMethod, grabKey: true).ExecuteInsertAsync();
            if (result > 0)
            {
                trans.Commit();
                // result is the generated key returned because of grabKey, reused as the id to
                // read the row back.
                return await GetPaymentMethodAsync(result);
            }

            return null;
        }

        public static async Task<PaymentMethod> UpdatePaymentMethodAsync(PaymentMethod method)
        {
            if (method?.Id > 0)
            {
                using var db = new DbCentre();
                using var trans = await db.GetDbTransactionAsync();
                // Commit is reached only when the update reports at least one affected row;
                // otherwise the method falls through to null without committing.
                if (await db.PaymentMethods.Update(method, "Id = @Id").ExecuteAsync() > 0)
                {
                    trans.Commit();
                    return await GetPaymentMethodAsync(method.Id);
                }
            }

            return null;
        }
    }
}

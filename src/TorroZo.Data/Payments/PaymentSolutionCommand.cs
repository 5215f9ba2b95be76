/*
 * Maintains payment solutions per account: an upsert keyed on account and solution type, and a
 * read that filters an account's solutions by status, site and country. The site and country
 * filters use correlated subqueries on the PaymentSolutions_Sites and PaymentSolutions_Countries
 * link tables. The upsert does its lookup and its write on one connection and transaction,
 * committing only when the write affects a row. It returns the caller's own object with Id filled
 * in rather than a re-read row.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Payments;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Payments
{
    public class PaymentSolutionCommand
    {
        public static async Task<PaymentSolution> UpdateOrCreatePaymentSolutionAsync(PaymentSolution solution)
        {
            if (!(solution?.AccountId > 0))
            {
                return null;
            }

            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            // A match on AccountId and SolutionType is updated in place rather than inserted
            // again, so repeated calls with the same pair keep reusing one row.
            var existing = await db.PaymentSolutions.Query(
                    " AccountId = @AccountId and SolutionType = @SolutionType")
                .Params(new
                {
                    solution.AccountId,
                    solution.SolutionType
                }).FetchAsync<PaymentSolution>();

            if (existing != null && existing.Id > 0)
            {
                // The argument is mutated: its Id is overwritten with the stored row's id so the
                // update targets that row.
                solution.Id = existing.Id;
                var updated = await db.PaymentSolutions.Update(solution, "Id=@Id").ExecuteAsync();
                if (updated <= 0)
                {
                    return null;
                }

                transaction.Commit();
                return solution;
            }

            var inserted = await db.PaymentSolutions.Insert(solution, grabKey: true).ExecuteInsertAsync();
            if (inserted <= 0)
            {
                return null;
            }

            // The generated key from grabKey is written back onto the caller's object before it is
            // returned.
            solution.Id = inserted;
            transaction.Commit();
            return solution;
        }

        public static async Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(long accountId, long siteId = 0,
            long countryId = 0, EntityStatus? status = null)
        {
            if (accountId <= 0)
            {
                return new PaymentSolutionCollection();
            }

            using var db = new DbCentre();
            var queryWhere = " AccountId = @accountId";
            if (status != null)
            {
                queryWhere += " and Status = @status";
            }

            if (siteId > 0)
            {
                // A solution with no site rows applies to every site; otherwise it needs a
                // non-exclusion row for this site. Example: rows only for site 5 with IsExclusion
                // 0 mean siteId 5 matches and siteId 7 does not.
                queryWhere += " and " +
                              "((select count(paymentSolutionId) from PaymentSolutions_Sites where paymentSolutionId=id)=0 or " +
                              "(id in (select paymentSolutionId from PaymentSolutions_Sites where siteId=@SiteId and ISNULL(IsExclusion,0) = 0)))";
            }

            if (countryId > 0)
            {
                // No country rows means all countries. Otherwise the solution is admitted by a
                // non-exclusion row for this country, or by an exclusion row for some other
                // country. Example: a single exclusion row for country 3 admits countryId 4
                // through the last clause but not countryId 3.
                queryWhere += " and " +
                              "( (select count(paymentSolutionId) from PaymentSolutions_Countries where paymentSolutionId=id)=0 or " +
                              " ( " +
                              " (select count(paymentSolutionId) from PaymentSolutions_Countries where paymentSolutionId = id and CountryId=@countryId and ISNULL(IsExclusion,0) =0 ) > 0 " +
                              "or " +
                              "  (select count(paymentSolutionId) from PaymentSolutions_Countries where paymentSolutionId = id and CountryId<>@countryId and ISNULL(IsExclusion,0)=1 ) > 0 " +
                              " ))";
            }

            return await db.PaymentSolutions.Query(queryWhere)
                .Params(new
                {
                    accountId,
                    status = status.GetValueOrDefault(),
                    SiteId = siteId,
                    countryId,
                })
                .FetchAsync<PaymentSolution,PaymentSolutionCollection>();
        }

        public static async Task<PaymentSolution> GetPaymentSolutionAsync(long solutionId)
        {
            if (solutionId <= 0)
            {
                return null;
            }

            using var db = new DbCentre();
            return await db.PaymentSolutions.Query("Id = @solutionId")
                    .Params(new
                    {
                        solutionId
                    })
                    .FetchAsync<PaymentSolution>()
                ;
        }
    }
}

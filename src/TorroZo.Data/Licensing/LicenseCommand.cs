/*
 * Reads and writes licenses and their entitlements, which tie a license to a customer. Each method
 * opens its own DbCentre. Writes run inside a transaction that commits only when the returned
 * insert id or affected-row count is positive. The new or changed row is then read back through
 * the matching getter on a fresh connection. The two listing methods build a SQL condition by
 * appending one clause for each supplied filter, bind every value through a single parameter
 * object and return one page. Non-positive ids return null, false or an empty collection before
 * any database access.
 */
using TorroZo.Common.Licensing;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Licensing;

public static class LicenseCommand
{
    public static async Task<License?> CreateLicenseAsync(License license)
    {
        // Rejects a null license, one without a positive AssociatedProductId, and one that already
        // has a positive Id, since this path only inserts new rows.
        if (!(license?.AssociatedProductId > 0) || license.Id > 0) return null;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // The value returned by ExecuteInsertAsync is treated as the new row id; zero or less
        // leaves the transaction uncommitted and returns null.
        var newLicenseId = await db.Licenses.Insert(license).ExecuteInsertAsync();
        if (newLicenseId > 0)
        {
            transaction.Commit();
            return await GetLicenseAsync(newLicenseId);
        }

        return null;
    }

    public static async Task<License?> GetLicenseAsync(long licenseId)
    {
        // A non-positive id returns null without a query; otherwise the single matching row is
        // fetched, or null if none exists.
        if (licenseId <= 0) return null;
        using var db = new DbCentre();
        return await db.Licenses.Query("Id = @licenseId")
            .Params(new { licenseId })
            .FetchAsync();
    }

    public static async Task<LicenseCollection> GetLicensesAsync(int pageIndex,
        int pageSize,
        long customerId = 0,
        long ownerAccountId = 0,
        long associatedProductId = 0,
        long associatedProductVariantId = 0,
        string? sysIdentifier = null,
        string? licenseNameKeywords = null,
        EntityStatus? status = null)
    {
        // At least one of the four scoping ids must be positive; status, sysIdentifier or keywords
        // alone return an empty collection.
        if (customerId <= 0 && ownerAccountId <= 0 && associatedProductId <= 0 && associatedProductVariantId <= 0)
            return new LicenseCollection();
        using var db = new DbCentre();
        // The always-true seed lets every optional filter be appended with a leading " and" in any
        // combination.
        var condition = " 1 = 1";
        if (status.HasValue) condition += " and status = @status";
        // A customer filter keeps only licenses for which that customer holds an entitlement with
        // status 10.
        if (customerId > 0)
            condition +=
                $" and id in (select licenseId from Licenses_Entitlements where status=10 and customerId = @CustomerId)";
        // The owner is matched through the product table, comparing the accountId of the license's
        // associated product.
        if (ownerAccountId > 0) condition += $" and (select accountId from products where id= AssociatedProductId) = @ownerAccountId";
        if (associatedProductId > 0) condition += $" and associatedProductId = @associatedProductId";
        if (associatedProductVariantId > 0)
            condition += $" and associatedProductVariantId = @associatedProductVariantId";
        if (sysIdentifier.IsNotNullOrEmpty()) condition += " and sysIdentifier = @sysIdentifier";
        // Keywords match as a substring because the wildcards are joined around the bound
        // parameter in SQL, while sysIdentifier above must match exactly.
        if (licenseNameKeywords.IsNotNullOrEmpty()) condition += " and name like '%'+@licenseNameKeywords+'%'";
        // Every filter value is bound even when unused; only those named in the condition take
        // effect. Pages are ordered by Id.
        return await db.Licenses.Query(condition)
            .Params(new
            {
                status, customerId, ownerAccountId, associatedProductId,
                associatedProductVariantId, sysIdentifier, licenseNameKeywords
            })
            .Paginated(pageIndex, pageSize, "Id").FetchAsync<License, LicenseCollection>();
    }

    public static async Task<License?> UpdateLicenseAsync(License license)
    {
        // Requires a positive Id, a positive AssociatedProductId and a non-empty Name; anything
        // else returns null without opening a connection.
        if (license?.Id > 0 && license.AssociatedProductId > 0 && license.Name.IsNotNullOrEmpty())
        {
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            // The row is matched by Id, and the commit and reload happen only if the update
            // reports affected rows.
            if (await db.Licenses.Update(license, "Id = @Id")
                    .Params(new { license.Id })
                    .ExecuteAsync() > 0)
            {
                transaction.Commit();
                return await GetLicenseAsync(license.Id);
            }
        }

        return null;
    }

    /// <summary>
    /// This method creates entitlement for a license. 
    /// The trial end date passed is to allow for a product trial. This should be limited to the first entitlement by ownerAccount.
    /// Service provider to make sure only customers with no trial is allowed a trial.
    /// </summary>
    public static async Task<LicenseEntitlement?> GrantNewLicenseAsync(long licenseId, long customerId,
        long orderItemId = 0,
        DateTime licenseTrialEndDateTimeUtc = default)
    {
        // Both ids must be positive. Status is set to ACTIVE and the creation time to now;
        // orderItemId and the trial end date are stored as passed, including their defaults of 0
        // and DateTime's default value.
        if (licenseId <= 0 || customerId <= 0) return null;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var entitlement = new LicenseEntitlement()
        {
            Status = EntityStatus.ACTIVE,
            LicenseId = licenseId,
            CustomerId = customerId,
            AssociatedOrderItemId = orderItemId,
            LicenseTrialEndedOnUtc = licenseTrialEndDateTimeUtc,
            LicenseCreatedOnUtc = DateTime.UtcNow
        };
        var entitlementId = await db.LicenseEntitlements.Insert(entitlement).ExecuteInsertAsync();
        // Returning here skips the commit, so the transaction is disposed uncommitted.
        if (entitlementId <= 0) return null;
        transaction.Commit();
        return await GetLicenseEntitlementAsync(entitlementId);
    }

    public static async Task<bool> RevokeLicenseAsync(long entitlementId, bool immediateRevocation = false)
    {
        if (entitlementId <= 0) return false;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // Reads the entitlement inside the transaction so the change below is written back onto
        // its current values.
        var entitlement = await db.LicenseEntitlements.Query("Id = @entitlementId")
            .Params(new { entitlementId })
            .FetchAsync();
        // Returns false when no row matches, so nothing is updated.
        if (entitlement is null || entitlement.Id != entitlementId) return false;

        // Revocation only stamps the deactivation time. With immediateRevocation the next renewal
        // time is also moved to now; otherwise it keeps its stored value.
        entitlement.LicenseDeactivatedOnUtc = DateTime.UtcNow;
        if (immediateRevocation) entitlement.NextRenewalOnUtc = DateTime.UtcNow;

        // The whole fetched entitlement is written back under the same id, and the method reports
        // true only after a successful commit.
        if (await db.LicenseEntitlements.Update(entitlement, "Id = @entitlementId")
                .Params(new { entitlementId })
                .ExecuteAsync() > 0)
        {
            transaction.Commit();
            return true;
        }

        return false;
    }

    public static async Task<LicenseEntitlement?> GetLicenseEntitlementAsync(long entitlementId)
    {
        if (entitlementId <= 0) return null;
        using var db = new DbCentre();
        return await db.LicenseEntitlements.Query("Id = @entitlementId")
            .Params(new { entitlementId })
            .FetchAsync();
    }

    public static async Task<LicenseEntitlementCollection> GetEntitledLicensesAsync(int pageIndex,
        int pageSize,
        long ownerAccountId,
        long customerId = 0,
        long productId = 0,
        long productVariantId = 0,
        string? licenseSysIdentifier = null,
        long orderId = 0,
        DateTime licenseCreatedOnUtcFrom = default,
        DateTime licenseCreatedOnUtcTo = default,
        DateTime licenseTrialEndedOnUtcFrom = default,
        DateTime licenseTrialEndedOnUtcTo = default,
        DateTime licenseActivatedOnUtcFrom = default,
        DateTime licenseActivatedOnUtcTo = default,
        DateTime licenseNextRenewalOnUtcFrom = default,
        DateTime licenseNextRenewalOnUtcTo = default,
        DateTime licenseLastRenewedOnUtcFrom = default,
        DateTime licenseLastRenewedOnUtcTo = default,
        EntityStatus? status = null)
    {
        // Results are always scoped to one owner account, so a non-positive ownerAccountId returns
        // an empty collection.
        if (ownerAccountId <= 0) return new LicenseEntitlementCollection();
        using var db = new DbCentre();
        var condition = $" ownerAccountId = @ownerAccountId";
        if (customerId > 0) condition += " and customerId = @customerId";
        if (productId > 0) condition += " and associatedProductId = @productId";
        if (productVariantId > 0) condition += " and associatedProductVariantId = @productVariantId";
        // Unlike GetLicensesAsync, the system identifier here is a substring match.
        if (licenseSysIdentifier.IsNotNullOrEmpty())
            condition += " and licenseSysIdentifier like '%'+@licenseSysIdentifier+'%'";
        if (orderId > 0) condition += " and associatedOrderId = @orderId";
        // Each date bound is added only when IsValidSqlDateTime accepts it, and bounds are
        // inclusive, so a From without a To gives an open-ended range.
        if (licenseCreatedOnUtcFrom.IsValidSqlDateTime()) condition += " and licenseCreatedOnUtc>=@licenseCreatedOnUtcFrom";
        if (licenseCreatedOnUtcTo.IsValidSqlDateTime()) condition += " and licenseCreatedOnUtc<=@licenseCreatedOnUtcTo";
        if (licenseTrialEndedOnUtcFrom.IsValidSqlDateTime())
            condition +=
                " and licenseTrialEndedOnUtc>=@licenseTrialEndedOnUtcFrom";
        if (licenseTrialEndedOnUtcTo.IsValidSqlDateTime())
            condition +=
                " and licenseTrialEndedOnUtc<=@licenseTrialEndedOnUtcTo";
        if (licenseActivatedOnUtcFrom.IsValidSqlDateTime()) condition += " and licenseActivatedOnUtc>=@licenseActivatedOnUtcFrom";
        if (licenseActivatedOnUtcTo.IsValidSqlDateTime()) condition += " and licenseActivatedOnUtc<=@licenseActivatedOnUtcTo";
        if (licenseNextRenewalOnUtcFrom.IsValidSqlDateTime())
            condition += " and NextRenewalOnUtc>=@licenseNextRenewalOnUtcFrom";
        if (licenseNextRenewalOnUtcTo.IsValidSqlDateTime())
            condition += " and NextRenewalOnUtc<=@licenseNextRenewalOnUtcTo";
        if (licenseLastRenewedOnUtcFrom.IsValidSqlDateTime())
            condition += " and LastRenewedOnUtc>=@licenseLastRenewedOnUtcFrom";
        if (licenseLastRenewedOnUtcTo.IsValidSqlDateTime()) condition += " and LastRenewedOnUtc<=@licenseLastRenewedOnUtcTo";
        // Status is filtered only when a value is supplied; otherwise entitlements of every status
        // are returned.
        if (status.HasValue) condition += " and status = @status";
        // Pages are ordered by LicenseCreatedOnUtc descending, so the newest entitlements come
        // first.
        return await db.LicenseEntitlements.Query(condition).Params(new
            {
                ownerAccountId, customerId, productId,
                productVariantId, licenseSysIdentifier, orderId,
                licenseCreatedOnUtcFrom, licenseCreatedOnUtcTo,
                licenseTrialEndedOnUtcFrom, licenseTrialEndedOnUtcTo,
                licenseActivatedOnUtcFrom, licenseActivatedOnUtcTo,
                licenseNextRenewalOnUtcFrom, licenseNextRenewalOnUtcTo,
                licenseLastRenewedOnUtcFrom,
                licenseLastRenewedOnUtcTo,
                status
            }).Paginated(pageIndex, pageSize, "LicenseCreatedOnUtc desc")
            .FetchAsync<LicenseEntitlement, LicenseEntitlementCollection>();
    }
}

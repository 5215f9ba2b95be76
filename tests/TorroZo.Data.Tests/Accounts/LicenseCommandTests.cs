/*
 * Walks LicenseCommand through licences for a product owned by a random account. It creates, lists
 * and renames licences, grants two of them to a random customer, lists those entitlements, and
 * revokes one. The grants depend on the licences created earlier. The trial query depends on the
 * trial end date given to the second grant.
 */
using TorroZo.Common.Licensing;
using TorroZo.Data.Licensing;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class LicenseCommandTests
{
    [Fact]
    public async Task Licences_are_created_renamed_granted_listed_for_the_selling_account_and_revoked()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var product = await db.Products.Insert(new Common.Products.Product { AccountId = account }).ExecuteInsertAsync();
        Task<License> Create(string name, EntityStatus status) => LicenseCommand.CreateLicenseAsync(
            new License { AssociatedProductId = product, Name = name, SysIdentifier = name.ToLower(), Status = status });
        var basic = await Create("Basic", EntityStatus.Active);
        var pro = await Create("Pro", EntityStatus.Inactive);

        // Listing by product returns oldest first, unlike the entitlement listing below.
        Assert.Equal([basic.Id, pro.Id], (await LicenseCommand.GetLicensesAsync(0, 10, associatedProductId: product)).Select(l => l.Id));
        // The licence itself has no account, so filtering by owner account reaches it through the
        // product's AccountId; the sysIdentifier then picks the inactive licence.
        Assert.Equal([pro.Id], (await LicenseCommand.GetLicensesAsync(0, 10, ownerAccountId: account, sysIdentifier: "pro")).Select(l => l.Id));
        pro.Name = "Professional";
        Assert.Equal("Professional", (await LicenseCommand.UpdateLicenseAsync(pro)).Name);
        Assert.Null(await LicenseCommand.CreateLicenseAsync(new License { Name = "No product" }));

        var first = await LicenseCommand.GrantNewLicenseAsync(basic.Id, customer);
        var second = await LicenseCommand.GrantNewLicenseAsync(pro.Id, customer, licenseTrialEndDateTimeUtc: DateTime.UtcNow.AddDays(7));
        // The customer filter with Active status leaves only the active licence, even though the
        // inactive one was granted too.
        Assert.Equal([basic.Id], (await LicenseCommand.GetLicensesAsync(0, 10, customer, status: EntityStatus.Active)).Select(l => l.Id));
        var entitled = await LicenseCommand.GetEntitledLicensesAsync(0, 10, account, customer);
        // Entitlements come newest first, and each one carries its licence's product id and
        // sysIdentifier.
        Assert.Equal([second.Id, first.Id], entitled.Select(e => e.Id));
        Assert.Equal((product, "pro"), (entitled[0].AssociatedProductId, entitled[0].LicenseSysIdentifier));
        // Only the second grant has a trial end later than now, so it alone matches this filter.
        var trials = await LicenseCommand.GetEntitledLicensesAsync(0, 10, account, licenseTrialEndedOnUtcFrom: DateTime.UtcNow);
        Assert.Equal([second.Id], trials.Select(e => e.Id));

        // After revoking with the flag set, the entitlement still loads and has a next renewal
        // date.
        Assert.True(await LicenseCommand.RevokeLicenseAsync(first.Id, true));
        Assert.NotNull((await LicenseCommand.GetLicenseEntitlementAsync(first.Id)).NextRenewalOnUtc);
    }
}

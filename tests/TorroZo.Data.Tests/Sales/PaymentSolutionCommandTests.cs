/*
 * Checks an account's payment solutions. UpdateOrCreatePaymentSolutionAsync keeps one solution per
 * type per account and updates the existing one when a type repeats. Listing can filter by status,
 * and by site and country through the PaymentSolutions_Sites and PaymentSolutions_Countries
 * tables. This test writes those tables with raw SQL. The New helper builds an active solution.
 */
using TorroZo.Common.Payments;
using TorroZo.Data.Payments;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class PaymentSolutionCommandTests
{
    private static PaymentSolution New(long account, PaymentSolutionType type, string name) =>
        new() { AccountId = account, SolutionType = type, DisplayName = name, Status = EntityStatus.Active };

    [Fact]
    public async Task One_solution_per_type_is_kept_per_account_and_listed_by_status()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var stripe = await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(New(account, PaymentSolutionType.StripeApiV1, "Card"));
        var paypal = await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(New(account, PaymentSolutionType.PaypalExpressWebApi, "PayPal"));
        // A second solution of the first type, with a new name and Inactive status, updates the
        // stored one, so the same id comes back.
        var again = New(account, PaymentSolutionType.StripeApiV1, "Cards");
        again.Status = EntityStatus.Inactive;
        Assert.Equal(stripe.Id, (await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(again)).Id);

        var all = await PaymentSolutionCommand.GetPaymentSolutionsAsync(account);
        // Ids are sorted, since listing order is not what is asserted. The first solution now
        // carries its new name.
        Assert.Equal([(stripe.Id, "Cards"), (paypal.Id, "PayPal")], all.Select(s => (s.Id, s.DisplayName)).Order());
        // Filtering by Active drops the first solution, which is now inactive.
        Assert.Equal([paypal.Id], (await PaymentSolutionCommand.GetPaymentSolutionsAsync(account, status: EntityStatus.Active)).Select(s => s.Id));
        Assert.Equal("Cards", (await PaymentSolutionCommand.GetPaymentSolutionAsync(stripe.Id)).DisplayName);
    }

    [Fact]
    public async Task Solutions_limited_to_sites_or_countries_are_offered_there_only()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var anywhere = await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(New(account, PaymentSolutionType.StripeApiV1, "a"));
        var limited = await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(New(account, PaymentSolutionType.PaypalExpressWebApi, "b"));
        var excluded = await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(New(account, PaymentSolutionType.PaypalSubscriptionInitialChargePayment, "c"));
        using var db = new DbCentre();
        // Each row holds a solution id, a site or country id and a flag. As the expectations below
        // show, false limits the solution to that site or country and true excludes it there.
        await db.ExecuteAsync("insert into PaymentSolutions_Sites values (@limited, 7, false);" +
            "insert into PaymentSolutions_Countries values (@limited, 44, false), (@excluded, 33, true)",
            new { limited = limited.Id, excluded = excluded.Id });

        async Task<long[]> Offered(long site, long country) =>
            (await PaymentSolutionCommand.GetPaymentSolutionsAsync(account, site, country)).Select(s => s.Id).Order().ToArray();
        // Site 7 and country 44 meet both limits of the second solution, and the third is excluded
        // only in country 33.
        Assert.Equal([anywhere.Id, limited.Id, excluded.Id], await Offered(7, 44));
        // Site 8 is outside the second solution's site limit, so that solution drops out.
        Assert.Equal([anywhere.Id, excluded.Id], await Offered(8, 44));
        // Country 33 is outside the second solution's country limit and is where the third is
        // excluded, which leaves only the unrestricted one.
        Assert.Equal([anywhere.Id], await Offered(7, 33));
    }

    [Fact]
    public async Task A_solution_without_account_is_not_stored()
    {
        // Without an account the solution is not stored and null is returned. Account 0 and id 0
        // likewise find nothing.
        Assert.Null(await PaymentSolutionCommand.UpdateOrCreatePaymentSolutionAsync(new() { DisplayName = "x" }));
        Assert.Empty(await PaymentSolutionCommand.GetPaymentSolutionsAsync(0));
        Assert.Null(await PaymentSolutionCommand.GetPaymentSolutionAsync(0));
    }
}

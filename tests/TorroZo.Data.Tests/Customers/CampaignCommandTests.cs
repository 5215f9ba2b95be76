/*
 * Covers the campaigns of one random account. Campaigns are created, searched by name keywords,
 * type, currency and budget, renamed and deleted. Customers, leads and targets are then enrolled
 * and disenrolled, and campaigns are found by those members. Queries go through a helper that sets
 * the account and returns ids in list order.
 */
using TorroZo.Common.Marketing;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CampaignCommandTests
{
    private readonly long _account = Random.Shared.NextInt64(1, long.MaxValue);

    private Task<Campaign> CreateAsync(string name) =>
        CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = _account, Name = name });

    private async Task<IEnumerable<long>> FindAsync(CampaignQuery query)
    {
        query.AccountId = _account;
        return (await CampaignCommand.GetCampaignsAsync(query)).Select(c => c.Id);
    }

    [Fact]
    public async Task Campaigns_are_created_searched_renamed_and_deleted()
    {
        var spring = await CreateAsync("Spring sale");
        var autumn = await CreateAsync("Autumn");

        Assert.Equal([autumn.Id, spring.Id], await FindAsync(new()));
        // "sale" matches Spring sale but not Autumn. Autumn matches later, once it is renamed to
        // Autumn sale and Spring is deleted.
        Assert.Equal([spring.Id], await FindAsync(new() { NameKeywords = "sale" }));
        autumn.Name = "Autumn sale";
        Assert.Equal("Autumn sale", (await CampaignCommand.UpdateCampaignAsync(autumn)).Name);
        Assert.True(await CampaignCommand.DeleteCampaignAsync(spring.Id));
        Assert.Equal([autumn.Id], await FindAsync(new() { NameKeywords = "sale" }));
        // A null name throws a database exception with this message rather than returning null.
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() => CreateAsync(null));
        Assert.Equal("Campaign name is required.", error.Message);
        var typed = await CampaignCommand.CreateNewCampaignAsync(new Campaign
            { AccountId = _account, Name = "Typed", CampaignTypeId = 3, CampaignCurrencyId = 2, BudgetedCost = 50 });
        // BudgetedCostFrom is a lower bound, so the campaign budgeted at 50 passes a bound of 40.
        Assert.Equal([typed.Id], await FindAsync(new() { CampaignTypeId = 3, CampaignCurrencyId = 2, BudgetedCostFrom = 40 }));
    }

    [Fact]
    public async Task Customers_leads_and_targets_are_enrolled_and_disenrolled_and_their_campaigns_listed()
    {
        var first = await CreateAsync("First");
        var second = await CreateAsync("Second");

        // The three lists hold customer, lead and target ids in that order, and the result reports
        // the succeeded ids of each list separately.
        var enrolled = await CampaignCommand.EnrollAsync(first.Id, null, [5], [6], [7]);
        Assert.Equal([5, 6, 7],
            enrolled.SucceededCustomerIds.Concat(enrolled.SucceededLeadIds).Concat(enrolled.SucceededTargetIds));
        await CampaignCommand.EnrollAsync(second.Id, null, [5], null, null);
        // Customer 5 is already in the second campaign, so enrolling it again is reported as
        // failed while customer 8 is added.
        var again = await CampaignCommand.EnrollAsync(second.Id, null, [5, 8], null, null);
        Assert.Equal([5L], again.FailedCustomerIds);
        Assert.Equal([second.Id], await FindAsync(new() { AssociatedCustomerId = 8 }));
        // Customer 5 belongs to both campaigns, and the second campaign is listed first.
        Assert.Equal([second.Id, first.Id], await FindAsync(new() { AssociatedCustomerId = 5 }));
        Assert.Equal([first.Id], await FindAsync(new() { AssociatedLeadId = 6 }));

        // Disenrolling from the first campaign removes customer 5 there only, and target 7 no
        // longer finds any campaign.
        var left = await CampaignCommand.DisenrollAsync(first.Id, null, [5], null, [7]);
        Assert.Equal([5L], left.SucceededCustomerIds);
        Assert.Equal([second.Id], await FindAsync(new() { AssociatedCustomerId = 5 }));
        Assert.Empty(await FindAsync(new() { AssociatedTargetId = 7 }));
    }
}

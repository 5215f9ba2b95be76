using TorroZo.Common.Marketing;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CampaignCommandTests
{
    [Fact]
    public async Task Campaigns_are_created_searched_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var spring = await CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = account, Name = "Spring sale" });
        var autumn = await CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = account, Name = "Autumn" });
        Assert.Equal(EntityStatus.Active, spring.Status);

        Assert.Equal([autumn.Id, spring.Id], (await CampaignCommand.GetCampaignsAsync(new CampaignQuery
            { AccountId = account })).Select(c => c.Id));
        Assert.Equal([spring.Id], (await CampaignCommand.GetCampaignsAsync(new CampaignQuery
            { AccountId = account, NameKeywords = "sale" })).Select(c => c.Id));
        autumn.Name = "Autumn sale";
        Assert.Equal("Autumn sale", (await CampaignCommand.UpdateCampaignAsync(autumn)).Name);
        Assert.True(await CampaignCommand.DeleteCampaignAsync(spring.Id));
        Assert.Equal(["Autumn sale"], (await CampaignCommand.GetCampaignsAsync(new CampaignQuery
            { AccountId = account, NameKeywords = "sale" })).Select(c => c.Name));
    }

    [Fact]
    public async Task Customers_leads_and_targets_are_enrolled_and_disenrolled_and_their_campaigns_listed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue - 2);
        var (customer, lead, target) = (account, account + 1, account + 2);
        var first = await CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = account, Name = "First" });
        var second = await CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = account, Name = "Second" });

        var enrolled = await CampaignCommand.EnrollAsync(first.Id, null, [customer], [lead], [target]);
        Assert.Equal([customer, lead, target],
            enrolled.SucceededCustomerIds.Concat(enrolled.SucceededLeadIds).Concat(enrolled.SucceededTargetIds));
        await CampaignCommand.EnrollAsync(second.Id, null, [customer], null, null);
        Task<CampaignCollection> Of(long customerId = 0, long leadId = 0, long targetId = 0) =>
            CampaignCommand.GetCampaignsAsync(new CampaignQuery
                { AccountId = account, AssociatedCustomerId = customerId, AssociatedLeadId = leadId, AssociatedTargetId = targetId });
        Assert.Equal([second.Id, first.Id], (await Of(customer)).Select(c => c.Id));
        Assert.Equal([first.Id], (await Of(leadId: lead)).Select(c => c.Id));

        var left = await CampaignCommand.DisenrollAsync(first.Id, null, [customer], null, [target]);
        Assert.Equal([customer], left.SucceededCustomerIds);
        Assert.Equal([second.Id], (await Of(customer)).Select(c => c.Id));
        Assert.Empty(await Of(targetId: target));
    }

    [Fact]
    public async Task A_campaign_without_name_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() =>
            CampaignCommand.CreateNewCampaignAsync(new Campaign { AccountId = 1 }));
        Assert.Equal("Campaign name is required.", error.Message);
    }
}

/*
 * Checks that campaign types of a random account are created active, listed, renamed and deleted
 * by a list of ids. It also checks that an empty name makes creation return null instead of
 * throwing.
 */
using TorroZo.Common.Marketing;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CampaignTypeCommandTests
{
    [Fact]
    public async Task Campaign_types_are_created_listed_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var mail = await CampaignTypeCommand.CreateNewCampaignTypeAsync(new CampaignType { AccountId = account, Name = "Mail" });
        var fair = await CampaignTypeCommand.CreateNewCampaignTypeAsync(new CampaignType { AccountId = account, Name = "Fair" });
        Assert.Equal(EntityStatus.Active, mail.Status);

        var query = new CampaignTypeQuery { AccountId = account };
        // The ids are sorted before comparing because this check does not cover list order.
        Assert.Equal([mail.Id, fair.Id], (await CampaignTypeCommand.GetCampaignTypesAsync(query)).Select(t => t.Id).Order());
        fair.Name = "Trade fair";
        Assert.Equal("Trade fair", (await CampaignTypeCommand.UpdateCampaignTypeAsync(fair)).Name);
        Assert.True(await CampaignTypeCommand.DeleteCampaignTypesAsync([mail.Id]));
        Assert.Equal(["Trade fair"], (await CampaignTypeCommand.GetCampaignTypesAsync(query)).Select(t => t.Name));
        // Creation with an empty name returns null rather than raising an error.
        Assert.Null(await CampaignTypeCommand.CreateNewCampaignTypeAsync(new CampaignType { AccountId = 1, Name = "" }));
    }
}

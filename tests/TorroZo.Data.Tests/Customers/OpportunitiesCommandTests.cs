using TorroZo.Common.Sales;
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class OpportunitiesCommandTests
{
    [Fact]
    public async Task Opportunities_are_created_with_unique_names_searched_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Opportunity New(string name) => new() { AccountId = account, Name = name };
        var roof = await OpportunitiesCommand.CreateOpportunityAsync(New("Roof repair"));
        var wall = await OpportunitiesCommand.CreateOpportunityAsync(New("Wall"));
        var repeat = await Assert.ThrowsAsync<TorroZoException>(() => OpportunitiesCommand.CreateOpportunityAsync(New("Wall")));
        Assert.Equal("Opportunity name is repeat.", repeat.Message);

        var all = await OpportunitiesCommand.GetOpportunitiesAsync(new OpportunityQuery { AccountId = account });
        Assert.Equal([wall.Id, roof.Id], all.Select(o => o.Id));
        wall.Name = "Wall paint";
        Assert.Equal("Wall paint", (await OpportunitiesCommand.UpdateOpportunityAsync(wall)).Name);
        Assert.Equal([wall.Id], (await OpportunitiesCommand.GetOpportunitiesAsync(new OpportunityQuery
            { AccountId = account, NameKeywords = "PAINT" })).Select(o => o.Id));

        Assert.True(await OpportunitiesCommand.DeleteOpportunityAsync(roof.Id));
        var again = await OpportunitiesCommand.CreateOpportunityAsync(New("Roof repair"));
        Assert.Equal([again.Id, wall.Id], (await OpportunitiesCommand.GetOpportunitiesAsync(new OpportunityQuery
            { AccountId = account })).Select(o => o.Id));
    }

    [Fact]
    public async Task An_opportunity_without_account_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoException>(() =>
            OpportunitiesCommand.CreateOpportunityAsync(new Opportunity { Name = "Lost" }));
        Assert.Equal("Opportunity AccountId is required.", error.Message);
    }
}

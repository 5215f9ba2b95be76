/*
 * Checks that opportunities of a random account are created with names unique within the account,
 * searched by keywords, renamed and deleted. It also checks that an account id of 0 is refused
 * with an exception. A name becomes usable again once its opportunity is deleted.
 */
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
        Task<Opportunity> CreateAsync(string name, long? accountId = null) =>
            OpportunitiesCommand.CreateOpportunityAsync(new() { AccountId = accountId ?? account, Name = name });
        async Task<IEnumerable<long>> FindAsync(string keywords = null) => (await OpportunitiesCommand.GetOpportunitiesAsync(
            new OpportunityQuery { AccountId = account, NameKeywords = keywords })).Select(o => o.Id);
        var roof = await CreateAsync("Roof");
        var wall = await CreateAsync("Wall");
        // A second opportunity named "Wall" throws with this message.
        Assert.Equal("Opportunity name is repeat.", (await Assert.ThrowsAsync<TorroZoException>(() => CreateAsync("Wall"))).Message);

        Assert.Equal([wall.Id, roof.Id], await FindAsync());
        wall.Name = "Wall paint";
        Assert.Equal("Wall paint", (await OpportunitiesCommand.UpdateOpportunityAsync(wall)).Name);
        // The keyword search ignores case, so PAINT finds "Wall paint".
        Assert.Equal([wall.Id], await FindAsync("PAINT"));
        Assert.True(await OpportunitiesCommand.DeleteOpportunityAsync(roof.Id));
        // After Roof is deleted, the same name is accepted again, and the new opportunity lists
        // ahead of Wall.
        var again = await CreateAsync("Roof");
        Assert.Equal([again.Id, wall.Id], await FindAsync());
        Assert.Equal("Opportunity AccountId is required.",
            (await Assert.ThrowsAsync<TorroZoException>(() => CreateAsync("Lost", 0))).Message);
    }
}

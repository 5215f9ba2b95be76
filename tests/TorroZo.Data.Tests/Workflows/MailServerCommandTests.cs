/*
 * Checks how mail servers are matched by IP address. AuthorizedIpInString holds a comma-separated
 * list with a trailing comma, and a lookup must match one whole entry of an active server. Each
 * test draws a random 10.x.y. prefix so its addresses do not collide with rows left by other runs.
 */
using TorroZo.Common.Messaging;
using TorroZo.Data.Messaging;

namespace TorroZo.Data.Tests.Workflows;

[Collection("db")]
public class MailServerCommandTests
{
    [Fact]
    public async Task Authorized_servers_are_found_by_one_of_their_ips_and_all_active_ones_are_listed()
    {
        var net = $"10.{Random.Shared.Next(256)}.{Random.Shared.Next(256)}.";
        using var db = new DbCentre();
        var first = await db.MailServers.Insert(new TorroZoMailServer
            { Status = EntityStatus.Active, AuthorizedIpInString = $"{net}1,{net}2," }).ExecuteInsertAsync();
        var second = await db.MailServers.Insert(new TorroZoMailServer
            { Status = EntityStatus.Active, AuthorizedIpInString = $"{net}3," }).ExecuteInsertAsync();
        var inactive = await db.MailServers.Insert(new TorroZoMailServer
            { Status = EntityStatus.Inactive, AuthorizedIpInString = $"{net}4," }).ExecuteInsertAsync();

        // The address is the second entry of first's list, so the lookup must search past the
        // first entry.
        Assert.Equal([first], (await MailServerCommand.GetAuthorizedMailServersByIpAsync($"{net}2")).Select(s => s.Id));
        Assert.Equal([second], (await MailServerCommand.GetAuthorizedMailServersByIpAsync($"{net}3")).Select(s => s.Id));
        var all = await MailServerCommand.GetAllAuthorizedMailServers();
        // Inactive servers are left out of the full list; the comparison is cut down to this
        // test's ids.
        Assert.Equal([first, second], all.Select(s => s.Id).Where(new[] { first, second, inactive }.Contains).Order());
        // The stored string comes back unchanged, trailing comma included.
        Assert.Equal($"{net}3,", all.Single(s => s.Id == second).AuthorizedIpInString);
    }

    [Fact]
    public async Task Only_a_whole_listed_ip_of_an_active_server_is_authorized()
    {
        var net = $"10.{Random.Shared.Next(256)}.{Random.Shared.Next(256)}.";
        using var db = new DbCentre();
        await db.MailServers.Insert(new TorroZoMailServer
            { Status = EntityStatus.Active, AuthorizedIpInString = $"1{net}1," }).ExecuteInsertAsync();
        // An exact match, but the server is inactive, so it is not authorized.
        await db.MailServers.Insert(new TorroZoMailServer
            { Status = EntityStatus.Inactive, AuthorizedIpInString = $"{net}2," }).ExecuteInsertAsync();

        Assert.Empty(await MailServerCommand.GetAuthorizedMailServersByIpAsync($"{net}1"));
        Assert.Empty(await MailServerCommand.GetAuthorizedMailServersByIpAsync($"{net}2"));
    }

    [Fact]
    public async Task An_empty_ip_finds_no_server()
    {
        // An empty address matches nothing, even though every stored list contains commas.
        Assert.Empty(await MailServerCommand.GetAuthorizedMailServersByIpAsync(""));
    }
}

/*
 * Covers the targets of a random account: created with status New, assigned to a user, converted
 * to leads, renamed and deleted. Targets are also searched by assignment, by conversion and by
 * whether they have an email or mobile number. The second test writes email and phone with plain
 * SQL to check that an empty string counts the same as null.
 */
using TorroZo.Common.Marketing;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class TargetCommandTests
{
    [Fact]
    public async Task Targets_are_created_assigned_converted_to_leads_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var tom = await TargetCommand.CreateTargetAsync(new Target { OwnerAccountId = account, Name = "Tom" });
        var tara = await TargetCommand.CreateTargetAsync(new Target { OwnerAccountId = account, Name = "Tara" });
        Assert.Equal(EntityStatus.New, tom.Status);

        // Assigning returns the number of targets changed. Assigning an already assigned target to
        // another user throws.
        Assert.Equal(1, await TargetCommand.AssignedToUser(account, 7, [tom.Id]));
        await Assert.ThrowsAsync<TorroZoException>(() => TargetCommand.AssignedToUser(account, 8, [tom.Id]));
        Task<TargetCollection> Seen(long user, bool? converted = null) => TargetCommand.GetTargetsAsync(new TargetQuery
            { OwnerAccountId = account, AssignedToUserId = user, IsConverted = converted });
        // User 7 sees both targets, while user 8 sees only Tara, which was never assigned. Tom,
        // assigned to user 7, is hidden from user 8.
        Assert.Equal([tara.Id, tom.Id], (await Seen(7)).Select(t => t.Id));
        Assert.Equal([tara.Id], (await Seen(8)).Select(t => t.Id));

        // Two targets are passed and the call returns 1. Only Tom shows as converted, with a lead
        // that takes Tom's name and the account set on the Lead passed in.
        Assert.Equal(1, await TargetCommand.ConvertLead([tom.Id, tara.Id], new Lead { OwnerAccountId = account }));
        var converted = (await Seen(7, true)).Single();
        var lead = await LeadCommand.GetLeadAsync(converted.ConvertedLeadId);
        Assert.Equal((tom.Id, "Tom", account), (converted.Id, lead.Name, lead.OwnerAccountId));

        tara.Name = "Tara B";
        Assert.Equal("Tara B", (await TargetCommand.UpdateTargetAsync(tara)).Name);
        Assert.True(await TargetCommand.DeleteTargetAsync(tom.Id));
        Assert.Equal(["Tara B"], (await Seen(7)).Select(t => t.Name));
        // A target with no name throws a database exception with this message.
        Assert.Equal("Target name is required.", (await Assert.ThrowsAsync<TorroZoDbException>(() =>
            TargetCommand.CreateTargetAsync(new Target { OwnerAccountId = account }))).Message);
    }

    [Fact]
    public async Task An_empty_email_or_phone_counts_as_none()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        async Task<long> Create(string contact)
        {
            var target = await TargetCommand.CreateTargetAsync(new Target { OwnerAccountId = account, Name = "T" });
            // The update goes around the command so that Email and MobilePhoneNumber hold exactly
            // "1", "" or null.
            await db.ExecuteAsync("update Targets set Email = @contact, MobilePhoneNumber = @contact where Id = @Id",
                new { contact, target.Id });
            return target.Id;
        }

        var full = await Create("1");
        var empty = await Create("");
        var none = await Create(null);
        Task<TargetCollection> Find(bool? email, bool? mobile) => TargetCommand.GetTargetsAsync(new TargetQuery
            { OwnerAccountId = account, HasEmail = email, HasMobile = mobile });
        Assert.Equal([full], (await Find(true, null)).Select(t => t.Id));
        // Both empty and null count as having no email, and none, created last, lists before
        // empty.
        Assert.Equal([none, empty], (await Find(false, null)).Select(t => t.Id));
        Assert.Equal([full], (await Find(null, true)).Select(t => t.Id));
    }
}

using TorroZo.Common.Customers;
using TorroZo.Common.Marketing;
using TorroZo.Common.Users;
using TorroZo.Data.Customers;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class LeadCommandTests
{
    [Fact]
    public async Task Leads_are_created_searched_updated_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var alpha = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = account, Name = "Alpha", LeadSourceId = 3 });
        var beta = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = account, Name = "Beta" });
        Assert.Equal(EntityStatus.Active, alpha.Status);

        Assert.Equal([beta.Id, alpha.Id], (await LeadCommand.GetLeadsAsync(new LeadQuery { OwnerAccountId = account }))
            .Select(l => l.Id));
        Assert.Equal([alpha.Id], (await LeadCommand.GetLeadsAsync(new LeadQuery
            { OwnerAccountId = account, LeadSourceId = 3 })).Select(l => l.Id));

        beta.DoNotCallRequestedByRecipient = true;
        beta = await LeadCommand.UpdateLeadAsync(beta);
        Assert.NotNull(beta.DoNotCallRequestedByRecipientOnUtc);
        Assert.Equal([beta.Id], (await LeadCommand.GetLeadsAsync(new LeadQuery
            { OwnerAccountId = account, DoNotCall = true })).Select(l => l.Id));
        Assert.Equal([alpha.Id], (await LeadCommand.GetLeadsAsync(new LeadQuery
            { OwnerAccountId = account, DoNotCall = false })).Select(l => l.Id));
        Assert.True(await LeadCommand.DeleteLeadAsync(alpha.Id));
        Assert.Equal([beta.Id], (await LeadCommand.GetLeadsAsync(new LeadQuery { OwnerAccountId = account }))
            .Select(l => l.Id));
    }

    [Fact]
    public async Task A_lead_is_converted_to_a_customer_with_its_primary_contact()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var lead = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = account, Name = "Gamma" });

        Assert.True(await LeadCommand.ConvertCustomer(lead.Id, 5, new Customer { OwnerAccountId = account, Name = "Gamma Inc" },
            new Contact { OwnerAccountId = account, FirstName = "Gil", IsCustomerPrimaryContact = true }));
        var customer = (await CustomerCommand.GetCustomersAsync(new CustomerQuery { OwnerAccountId = account })).Single();
        using var db = new DbCentre();
        Assert.Equal((customer.Id, "Gamma Inc"), (await db.ExecuteScalarAsync<long>(
            "select CustomerId from Leads_ConvertedCustomers where LeadId = @Id", lead), customer.Name));
        var contact = await db.Contacts.Query("AssociatedCustomerId = @Id", customer).FetchAsync();
        Assert.Equal("Gil", contact.FirstName);
    }

    [Fact]
    public async Task A_lead_without_name_or_with_an_amount_but_no_currency_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() =>
            LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = 1, Name = "" }));
        Assert.Equal("Lead name is required.", error.Message);
        await Assert.ThrowsAsync<TorroZoDbException>(() =>
            LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = 1, Name = "X", OpportunityAmount = 5 }));
    }
}

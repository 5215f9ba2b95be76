/*
 * Covers the leads of one random account: creation, search by source and by the do-not-call flag,
 * update, delete and the name check. It then covers converting a lead into a customer with a
 * primary contact. Queries go through a helper that sets the owner account and returns ids in list
 * order.
 */
using TorroZo.Common.Customers;
using TorroZo.Common.Marketing;
using TorroZo.Common.Users;
using TorroZo.Data.Customers;
using TorroZo.Data.Marketing;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class LeadCommandTests
{
    private readonly long _account = Random.Shared.NextInt64(1, long.MaxValue);

    private async Task<IEnumerable<long>> FindAsync(LeadQuery query)
    {
        query.OwnerAccountId = _account;
        return (await LeadCommand.GetLeadsAsync(query)).Select(l => l.Id);
    }

    [Fact]
    public async Task Leads_are_created_searched_updated_and_deleted()
    {
        var alpha = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = _account, Name = "Alpha", LeadSourceId = 3 });
        var beta = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = _account, Name = "Beta" });

        // Beta, created second, is listed first.
        Assert.Equal([beta.Id, alpha.Id], await FindAsync(new()));
        Assert.Equal([alpha.Id], await FindAsync(new() { LeadSourceId = 3 }));
        beta.DoNotCallRequestedByRecipient = true;
        // Setting the do-not-call flag and updating the lead fills in the time the request was
        // made.
        Assert.NotNull((await LeadCommand.UpdateLeadAsync(beta)).DoNotCallRequestedByRecipientOnUtc);
        Assert.Equal([beta.Id], await FindAsync(new() { DoNotCall = true }));
        // DoNotCall false matches the leads that do not have the flag.
        Assert.Equal([alpha.Id], await FindAsync(new() { DoNotCall = false }));
        Assert.True(await LeadCommand.DeleteLeadAsync(alpha.Id));
        Assert.Equal([beta.Id], await FindAsync(new()));
        // An empty name throws a database exception with this message.
        var error = await Assert.ThrowsAsync<TorroZoDbException>(() =>
            LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = _account, Name = "" }));
        Assert.Equal("Lead name is required.", error.Message);
    }

    [Fact]
    public async Task A_lead_is_converted_to_a_customer_with_its_primary_contact()
    {
        var lead = await LeadCommand.CreateNewLeadAsync(new Lead { OwnerAccountId = _account, Name = "Gamma" });

        // Conversion returns true. The checks below read the new customer, its contact and the
        // link row straight from the database.
        Assert.True(await LeadCommand.ConvertCustomer(lead.Id, 5, new Customer { OwnerAccountId = _account, Name = "Gamma Inc" },
            new Contact { OwnerAccountId = _account, FirstName = "Gil" }));
        var customer = (await CustomerCommand.GetCustomersAsync(new CustomerQuery { OwnerAccountId = _account })).Single();
        using var db = new DbCentre();
        // The contact is tied to the new customer through AssociatedCustomerId.
        Assert.Equal("Gil", (await db.Contacts.Query("AssociatedCustomerId = @Id", customer).FetchAsync()).FirstName);
        // Leads_ConvertedCustomers links the lead to the customer it became.
        Assert.Equal(customer.Id, await db.ExecuteScalarAsync<long>(
            "select CustomerId from Leads_ConvertedCustomers where LeadId = @Id", lead));
    }
}

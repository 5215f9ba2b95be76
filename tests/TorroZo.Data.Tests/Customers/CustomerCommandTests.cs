/*
 * Takes one random account's customers through creation in a group, then search by page, keyword,
 * group and status, update, delete and the summary report. It also checks that an empty name makes
 * creation return null. The group is inserted straight into EntityCategories so a customer can be
 * created in it.
 */
using TorroZo.Common.Customers;
using TorroZo.Common.Entities;
using TorroZo.Data.Customers;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CustomerCommandTests
{
    [Fact]
    public async Task Customers_are_created_in_their_groups_searched_updated_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        var group = await db.EntityCategories.Insert(new EntityCategory
            { AccountId = account, Name = "Wholesale", Status = EntityStatus.Active }).ExecuteInsertAsync();
        var anna = await CustomerCommand.CreateCustomerAsync(new Customer
            { OwnerAccountId = account, Name = "Anna Shop", PrimaryEmail = "a@x.org" }, [group]);
        var bert = await CustomerCommand.CreateCustomerAsync(new Customer
            { OwnerAccountId = account, Name = "Bert Ltd", OfficePhone = "555-12" });
        await CustomerCommand.CreateCustomerAsync(new Customer
            { OwnerAccountId = account, Name = "Self", BusinessType = CustomerBusinessType.SelfCustomer });

        // The created customer comes back active, with its groups as id-to-name pairs.
        Assert.Equal((EntityStatus.Active, KeyValuePair.Create(group, "Wholesale")), (anna.Status, anna.CustomerGroups.Single()));
        async Task<CustomerCollection> FindAsync(CustomerQuery query)
        {
            query.OwnerAccountId = account;
            return await CustomerCommand.GetCustomersAsync(query);
        }
        // The self customer is not counted in the list, giving two records in total. With one
        // record per page sorted by name, Anna Shop comes first.
        var all = await FindAsync(new() { Sort = "name_ascending", PageSize = 1 });
        Assert.Equal((2, anna.Id), (all.TotalRecordsCount, all.Single().Id));
        // NameKeywords also matches the office phone, here "555".
        Assert.Equal(bert.Id, (await FindAsync(new() { NameKeywords = "555" })).Single().Id);
        Assert.Equal(anna.Id, (await FindAsync(new() { CustomerGroupIds = [group] })).Single().Id);

        bert.Name = "Bert & Sons";
        Assert.Equal("Bert & Sons", (await CustomerCommand.UpdateCustomerAsync(bert)).Name);
        Assert.Equal(anna.Id, (await CustomerCommand.GetCustomerAsync(anna.Id)).Id); // cached before the delete
        Assert.True(await CustomerCommand.DeleteCustomerAsync(anna.Id));
        // After the delete, only Bert is left in the active list.
        Assert.Equal(bert.Id, (await FindAsync(new() { Status = EntityStatus.Active })).Single().Id);
        Assert.Equal(2, (await CustomerCommand.GetCustomerSummaryReportAsync(account)).TotalCustomers); // Bert and Self
        // Creation with an empty name returns null rather than throwing.
        Assert.Null(await CustomerCommand.CreateCustomerAsync(new Customer { OwnerAccountId = 1, Name = "" }));
    }
}

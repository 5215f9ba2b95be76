/*
 * Checks that the groups a customer was created in are listed by their current status. By default
 * only active groups are listed, and with null for the status all of them are. The groups are
 * inserted directly, and one is later switched to inactive by an update.
 */
using TorroZo.Common.Customers;
using TorroZo.Common.Entities;
using TorroZo.Data.Customers;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CustomerGroupCommandTests
{
    [Fact]
    public async Task A_customer_s_groups_are_listed_by_status()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        using var db = new DbCentre();
        Task<long> Group(string name, EntityStatus status) => db.EntityCategories.Insert(new EntityCategory
            { AccountId = account, Name = name, Status = status }).ExecuteInsertAsync();
        var retail = await Group("Retail", EntityStatus.Active);
        var vip = await Group("VIP", EntityStatus.Active);
        var old = await Group("Old", EntityStatus.Inactive);
        var customer = await CustomerCommand.CreateCustomerAsync(new Customer
            { OwnerAccountId = account, Name = "Carla" }, [retail, vip, old]);

        // The inactive group Old is left out of the default list even though the customer was
        // created in it.
        var active = await CustomerGroupCommand.GetCustomerGroupsByCustomerIdAsync(customer.Id);
        Assert.Equal(["Retail", "VIP"], active.Select(g => g.Name).Order());
        // Only the Status column is set, from the Status parameter, on the row whose id equals
        // vip.
        await db.EntityCategories.Update(new Dictionary<string, string> { { "Status", "Status" } }, "Id = @vip",
            new { vip, Status = EntityStatus.Inactive }).ExecuteAsync();
        // VIP now drops out, so the list reads each group's status at query time.
        Assert.Equal([retail], (await CustomerGroupCommand.GetCustomerGroupsByCustomerIdAsync(customer.Id))
            .Select(g => g.Id));
        // Passing null as the second argument drops the status filter and returns all three
        // groups.
        Assert.Equal([retail, vip, old], (await CustomerGroupCommand.GetCustomerGroupsByCustomerIdAsync(customer.Id,
            null)).Select(g => g.Id).Order());
    }
}

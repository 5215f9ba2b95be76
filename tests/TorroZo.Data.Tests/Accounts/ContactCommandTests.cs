/*
 * Exercises ContactCommand. Contacts are made under random account and customer ids through the
 * shared Create helper, then listed, searched, edited and soft-deleted. A second test moves a
 * customer's primary-contact flag from one contact to another. The last check reads the
 * ContactCustomerAssociations table through DbCentre to see both flags directly.
 */
using TorroZo.Common.Users;
using TorroZo.Data.Users;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class ContactCommandTests
{
    /// <summary>
    /// With the defaults of customer 0 and primary false, a plain call makes a contact that has no
    /// customer link.
    /// </summary>
    private static Task<Contact> Create(long account, string name, long customer = 0, bool primary = false) =>
        ContactCommand.CreateContactAsync(new Contact
            { OwnerAccountId = account, FirstName = name, AssociatedCustomerId = customer, IsCustomerPrimaryContact = primary });

    [Fact]
    public async Task Contacts_are_created_searched_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var ann = await Create(account, "Ann");
        var bob = await Create(account, "Bob");

        // The arguments are page index, page size and account, and the newest contact comes first.
        Assert.Equal([bob.Id, ann.Id], (await ContactCommand.GetContactsAsync(0, 10, account)).Select(c => c.Id));
        // The search ignores case, and the keyword matches only one of the two first names.
        Assert.Equal([ann.Id], (await ContactCommand.GetContactsAsync(0, 10, account, searchKeywords: "AN")).Select(c => c.Id));
        ann.LastName = "Smith";
        Assert.Equal("Smith", (await ContactCommand.UpdateContactAsync(ann)).LastName);
        Assert.True(await ContactCommand.DeleteContactAsync(bob.Id));
        // Deletion is soft: the contact still loads, with Deleted status, but it drops out of the
        // listing below.
        Assert.Equal(EntityStatus.Deleted, (await ContactCommand.GetContactAsync(bob.Id)).Status);
        Assert.Equal(["Smith"], (await ContactCommand.GetContactsAsync(0, 10, account)).Select(c => c.LastName));
        Assert.Null(await ContactCommand.CreateContactAsync(new Contact { FirstName = "No account" }));
    }

    [Fact]
    public async Task The_primary_contact_of_a_customer_moves_to_another()
    {
        var (account, customer) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        var first = await Create(account, "First", customer, true);
        var second = await Create(account, "Second", customer);

        // Page size 0 returns all contacts linked to the customer, newest first.
        Assert.Equal([second.Id, first.Id], (await ContactCommand.GetContactsAsync(0, 0, associatedCustomerId: customer)).Select(c => c.Id));
        Assert.True(await ContactCommand.MarkAsPrimaryCustomerContactAsync(customer, second.Id));
        using var db = new DbCentre();
        // The links are ordered by ContactId, so the earlier contact comes first and has lost its
        // primary flag.
        var links = await db.ContactCustomerAssociations.Query("CustomerId = @customer", "ContactId").Params(new { customer }).FetchEnumerableAsync();
        Assert.Equal([(first.Id, false), (second.Id, true)], links.Select(l => (l.ContactId, l.IsPrimaryContact)));
    }
}

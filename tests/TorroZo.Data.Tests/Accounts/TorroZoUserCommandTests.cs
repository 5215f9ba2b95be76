/*
 * Exercises TorroZoUserCommand: creating members with their contacts, listing and searching them,
 * and updating users and passwords. It also covers logging in by name or email, rehashing a
 * password found in the migration log, and signing up shoppers as customers. Every test uses a
 * fresh account, so the duplicate-name checks see only that test's users. The last test reads the
 * job queue list from Redis to see which new customers were queued.
 */
using Newtonsoft.Json.Linq;
using TorroZo.Common;
using TorroZo.Common.Customers;
using TorroZo.Common.Users;
using TorroZo.Data.Users;
using TorroZo.Data.Users.Entities;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class TorroZoUserCommandTests
{
    private static TorroZoUser NewUser(long account, string name) => new()
    {
        OwnerAccountId = account, Status = EntityStatus.Active, Username = name, NormalizedUserName = name.ToUpper(),
        Email = $"{name}@shop.test", NormalizedEmail = $"{name}@shop.test".ToUpper()
    };

    /// <summary>
    /// The contact's first name is the username with a suffix added, so a search for text that
    /// spans the join, such as NNB, finds exactly one member; a null password skips hashing.
    /// </summary>
    private static Task<UserActionResult> CreateMember(long account, string name, string password = null) =>
        TorroZoUserCommand.CreateUserAsync(NewUser(account, name), account,
            new Contact { OwnerAccountId = account, FirstName = name + "bel" }, createdAsMemberForTorroZoAccountId: account,
            hashedPassword: password == null ? null : Crypto.HashPassword(password));

    [Fact]
    public async Task Members_are_created_with_their_contacts_listed_searched_and_updated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var ann = await CreateMember(account, "ann");
        var bob = await CreateMember(account, "bob");

        var users = await TorroZoUserCommand.GetUsersAsync(0, 10, account, associatedAccountId: account);
        // Listing is newest first, so users[1] is the first member created, and its
        // AssociatedContactId is the contact made with it.
        Assert.Equal([bob.UserId, ann.UserId], users.Select(u => u.Id));
        Assert.Equal(ann.ContactId, users[1].AssociatedContactId);
        Assert.Equal([ann.UserId], (await TorroZoUserCommand.GetUsersAsync(0, 10, account, searchKeyword: "NNB")).Select(u => u.Id));

        users[0].Email = "robert@shop.test";
        // The second argument is a password hash, and the login check below then succeeds with the
        // plain password.
        var updated = await TorroZoUserCommand.UpdateUserAsync(users[0], Crypto.HashPassword("secret"));
        Assert.Equal(("robert@shop.test", bob.ContactId), (updated.User.Email, updated.ContactId));
        Assert.Equal("robert@shop.test", (await TorroZoUserCommand.GetUserAsync(bob.UserId)).Email);
        Assert.NotNull(await TorroZoUserCommand.GetUserByNameAsync(account, "BOB", password: "secret"));

        // Reusing a username in the same account fails with Error and returns user id 0.
        var again = await CreateMember(account, "ann");
        Assert.Equal((UserActionResultDescriber.Error, 0L), (again.Result, again.UserId));
        // Creating a user under account 0 fails with Error.
        Assert.Equal(UserActionResultDescriber.Error, (await TorroZoUserCommand.CreateUserAsync(NewUser(account, "cy"), 0)).Result);
    }

    [Fact]
    public async Task A_login_needs_the_right_password_and_a_2017_password_is_rehashed()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var ann = await CreateMember(account, "ann", "pass1");
        // Login matches the normalized name and verifies the password, and a wrong password
        // returns null.
        Assert.Equal(ann.UserId, (await TorroZoUserCommand.GetUserByNameAsync(account, "ANN", password: "pass1")).Id);
        Assert.Null(await TorroZoUserCommand.GetUserByNameAsync(account, "ANN", password: "pass2"));

        var old = await CreateMember(account, "old");
        // This member is created without a password, and an MD5 value for its id is written to the
        // migration data log.
        using (var db = new DbCentre())
            await db.Users2017MigrationDataLog.Insert(new Users2017MigrationDataLog
                { NewUserId = old.UserId, Md5Password = EncryptHelper.MD5Encrypt("legacy") }, false).ExecuteAsync();
        // Account 0 together with a normalized email finds the user, and the legacy password is
        // accepted through the log entry.
        Assert.Equal(old.UserId, (await TorroZoUserCommand.GetUserByNameAsync(0, normalizedEmail: "OLD@SHOP.TEST", password: "legacy")).Id);
        // Afterwards the stored hash verifies the same password through Crypto, so the login wrote
        // a new hash for it.
        var hash = await TorroZoUserCommand.GetPasswordHashAsync(old.UserId);
        Assert.Equal(PasswordVerificationResult.Success, Crypto.VerifyHashedPassword(hash, "legacy"));
    }

    [Fact]
    public async Task A_shopper_signs_up_as_a_new_customer_whose_first_contact_is_primary()
    {
        // This test uses an account created through AccountCommand, with the type cast from 1,
        // rather than a random id.
        var account = (await Data.Accounts.AccountCommand.CreateAccountAsync(new Common.Accounts.TorroZoAccount
            { Name = "Signup shop", AccountType = (Common.Accounts.TorroZoAccountType)1 })).Id;
        // Passing a Customer creates that customer; passing null with createdForCustomerId adds
        // the user to an existing customer instead.
        Task<UserActionResult> SignUp(string name, Customer customer, long customerId = 0) =>
            TorroZoUserCommand.CreateUserForCustomerAsync(NewUser(account, name), account,
                new Contact { OwnerAccountId = account, FirstName = name }, customer, createdForCustomerId: customerId);
        var first = await SignUp("eve", new Customer { Name = "Eve Ltd" });
        var second = await SignUp("fay", null, first.CustomerId);

        Assert.Equal("Eve Ltd", first.Customer.Name);
        // Signing up the same username and email again under that customer fails with
        // DuplicateEmailFailed.
        Assert.Equal(UserActionResultDescriber.DuplicateEmailFailed, (await SignUp("eve", null, first.CustomerId)).Result);
        var users = await TorroZoUserCommand.GetUsersAsync(0, 10, account, associatedCustomerId: first.CustomerId);
        Assert.Equal([second.UserId, first.UserId], users.Select(u => u.Id));
        using var db = new DbCentre();
        // The links are ordered by Id, so the first contact, which became primary, comes first and
        // the later contact is not primary.
        var links = await db.ContactCustomerAssociations.Query("CustomerId = @Id", "Id")
            .Params(new { Id = first.CustomerId }).FetchEnumerableAsync();
        Assert.Equal([(first.ContactId, true), (second.ContactId, false)], links.Select(l => (l.ContactId, l.IsPrimaryContact)));
    }

    [Fact]
    public async Task Only_a_customer_created_with_its_user_is_queued_for_stripe()
    {
        var account = (await Data.Accounts.AccountCommand.CreateAccountAsync(new Common.Accounts.TorroZoAccount
            { Name = "Stripe shop", AccountType = (Common.Accounts.TorroZoAccountType)1 })).Id;
        Task<UserActionResult> SignUp(string name, Customer customer, long customerId = 0) =>
            TorroZoUserCommand.CreateUserForCustomerAsync(NewUser(account, name), account,
                new Contact { OwnerAccountId = account, FirstName = name }, customer, createdForCustomerId: customerId);
        var first = await SignUp("gil", new Customer { Name = "Gil Ltd" });
        await SignUp("hal", null, first.CustomerId);
        // This duplicate sign-up brings a new Customer object but fails, so that customer must not
        // be queued.
        var again = await SignUp("gil", new Customer { Name = "Gil again" });

        Assert.Equal(UserActionResultDescriber.DuplicateEmailFailed, again.Result);
        // Each queue entry is parsed as JSON, and only entries of type CustomerCreatedOnStripe are
        // kept, with their Id read as a customer id.
        var queued = (await OeCore.Instance.DataCacheRedis.Database.ListRangeAsync(OeCore.JobQueueKey)).Select(j => JObject.Parse(j))
            .Where(j => (string)j["QueueType"] == nameof(Common.Workflows.JobQueueType.CustomerCreatedOnStripe)).Select(j => (long)j["Id"]);
        // Keeping only this test's ids ignores entries from other tests, and the exact match shows
        // the first customer was queued once, not again when the second user joined and not for
        // the failed sign-up.
        Assert.Equal([first.CustomerId], queued.Where(id => id == first.CustomerId || id == again.CustomerId));
    }
}

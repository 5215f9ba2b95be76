/*
 * Creates, reads and updates platform user rows and the contact, customer, account and address
 * links around them, opening a DbCentre for each call. The two create methods run every insert
 * inside one transaction from GetDbTransactionAsync. Any exception is logged, rolled back and
 * reported as an Error UserActionResult instead of being thrown, while a full run commits and
 * fills the result with the new ids. Password hash and security stamp are written by separate
 * update statements after the user insert, and the getters and setters read or write those columns
 * directly. GetUserByNameAsync checks a supplied password and replaces legacy or outdated hashes
 * when the password matches, while GetUserAsync(id) reads through the platform index and refreshes
 * it in the background.
 */
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Addresses;
using TorroZo.Common.Customers;
using TorroZo.Common.Users;
using TorroZo.Data.Customers;
using TorroZo.Data.Customers.Entities;
using TorroZo.Data.Users.Entities;

namespace TorroZo.Data.Users;

/// <summary>
/// Every member is static except SetSecurityStampAsync, which needs an instance; no fields are
/// kept, so every call opens its own DbCentre.
/// </summary>
public class TorroZoUserCommand

{
    /// <summary>
    /// Inserts a user and, optionally, a new contact plus links from that contact to a member
    /// account and to a customer, all in one transaction. Invalid input returns an Error result
    /// with ids 0 and never reaches the database: a null user, a user that already has an Id, or a
    /// non-positive creator account. Failures inside the transaction are never thrown to the
    /// caller; they are logged, rolled back, and the Error result is returned.
    /// </summary>
    public static async Task<UserActionResult> CreateUserAsync(
        TorroZoUser user,
        long createdByTorroZoAccountId,
        Contact userContactDetails = null ,
        long createdByOSiteId = 0 ,
        long createdAsMemberForTorroZoAccountId = 0,
        long createdAsContactForCustomerId = 0,
        string hashedPassword = null)
    {
        // Starts as Error and switches to Success only after commit, so every early return or
        // caught failure reports Error.
        var result = new UserActionResult(UserActionResultDescriber.Error, 0);
        if (user == null || user.Id != 0 || createdByTorroZoAccountId <= 0) return result;
        // When IsValidSqlDateTime rejects CreatedOnUtc, the current UTC time is used instead; the
        // contact's date is handled the same way below.
        if(DateTimeUtils.IsValidSqlDateTime(user.CreatedOnUtc) == false) user.CreatedOnUtc = DateTime.UtcNow;
        using var dbCentre = new DbCentre();

        // Every insert below goes through this dbCentre, so the final Commit or Rollback covers
        // all of them; the finally block disposes the transaction.
        var transaction = await dbCentre.GetDbTransactionAsync();
        try
        {
            var newContactId = 0L;
            var newUserId = 0L;
            // A supplied contact is always stored as Active; if its insert returns no id, the
            // method throws and nothing else is written.
            if (userContactDetails != null)
            {
                userContactDetails.Status = EntityStatus.Active;
                if(DateTimeUtils.IsValidSqlDateTime(userContactDetails.CreatedOnUtc) == false) userContactDetails.CreatedOnUtc = DateTime.UtcNow;
                newContactId = await dbCentre.Contacts.Insert(userContactDetails).ExecuteInsertAsync();
                if (newContactId <= 0) throw new TorroZoDbException("Unable to create contact for the new user");
            }

            // The owner account is the first positive value among user.OwnerAccountId, the
            // contact's OwnerAccountId and createdAsMemberForTorroZoAccountId; for example, 0, 5
            // and 9 give 5. When all three are zero, the duplicate-login check is skipped.
            var ownerAccountId = user.OwnerAccountId > 0 ? user.OwnerAccountId :
                userContactDetails?.OwnerAccountId > 0 ? userContactDetails.OwnerAccountId :
                createdAsMemberForTorroZoAccountId;
            if (ownerAccountId > 0)
            {
                // Fetches at most one row in the same account, with status 10 or 30, whose Email
                // or Username equals the new user's. Any hit throws with a business-logic event
                // id, and the first catch logs that as a logic conflict.
                var userWithSameLogin = dbCentre.Users.Query<TorroZoUser>(condition:
                        "(OwnerAccountId = @OwnerAccountId and Email = @Email and Status in (10,30))"
                        + " or  (OwnerAccountId = @OwnerAccountId and Username = @Username and Status in (10,30))")
                    .Params(new {ownerAccountId, email = user.Email, username = user.Username})
                    .Paginated(0, 1, null);
                if ((await userWithSameLogin.FetchAsync<TorroZoUser, TorroZoUserCollection>())?.Count > 0)
                    throw new TorroZoDbException(
                        "An existing user login with same username or email already exists in the account.",
                        OeCore.Presets.LogEventIds.General.BusinessLogicCustomErrorId, OeCore.Presets.LogEventIds.General.BusinessLogicCustomErrorName);
            }

            // The user row is inserted before any association, because each link needs the id
            // returned here.
            newUserId =
                await dbCentre.Users.Insert(user).ExecuteInsertAsync();
            if (newUserId <= 0) throw new TorroZoDbException("Unable to create user.");

            // The hash and a fresh security stamp, a GUID in D format, are written by a separate
            // statement keyed on the new id. Without a hash, both columns keep whatever the insert
            // stored.
            if (hashedPassword.IsNotNullOrEmpty())
            {
                await dbCentre.ExecuteAsync(
                    "update users set passwordhash=@passwordHash, securityStamp=@securityStamp where id=@userId",
                    new {passwordHash = hashedPassword, securityStamp = Guid.NewGuid().ToString("D"), userId = newUserId});
            }

            // A contact inserted above takes precedence over user.AssociatedContactId, and the
            // same choice is repeated for every association below. The user is linked only when
            // one of the two is positive.
            if (newContactId > 0 || user.AssociatedContactId > 0)
            {
                await dbCentre.ContactUserAssociations.Insert(new ContactUserAssociation()
                    {
                        ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                        CreatedOnUtc = DateTime.UtcNow,
                        EntityAssociationType = EntityAssociationType.Contact,
                        UserId = newUserId
                    })
                    .ExecuteInsertAsync();
            }

            // Joining a member account requires a contact; without one, the whole creation is
            // rolled back.
            if (createdAsMemberForTorroZoAccountId > 0)
            {
                if (newContactId <= 0 && user.AssociatedContactId <= 0)
                    throw new
                        TorroZoDbException(
                            "New user to be created does not have a valid contact details to associate with the requested torrozo account");

                // Counts existing type 0 links between the contact and the account, so no second
                // association is inserted when the contact is already attached.
                var existingAssociationsForThisContact =
                    await dbCentre.ContactAccountAssociations.FullQuery(
                            @"select count(contactId) from Contacts_Accounts where contactId=@ContactId and AccountId=@AccountId and EntityAssociationType = 0")
                        .Params(new
                        {
                            ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                            AccountId = createdAsMemberForTorroZoAccountId
                        })
                        .ExecuteScalarAsync<int>();
                if (existingAssociationsForThisContact == 0)
                {
                    //if new user is added to any account (site) then it would also be associated with the contact enterprise account
                    await dbCentre.ContactAccountAssociations.Insert(new ContactAccountAssociation()
                        {
                            EntityAssociationType = EntityAssociationType.Contact,
                            ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                            CreatedOnUtc = DateTime.UtcNow,
                            AccountId = createdAsMemberForTorroZoAccountId
                        })
                        .ExecuteInsertAsync();
                }
            }


            // Linking to a customer also requires a contact. The contact-customer association is
            // inserted without checking for an existing one.
            if (createdAsContactForCustomerId > 0)
            {
                if (newContactId <= 0 && user.AssociatedContactId <= 0)
                    throw new
                        TorroZoDbException(
                            "New user to be created does not have a valid contact details to associate with the requested customer account");

                await dbCentre.ContactCustomerAssociations.Insert(new ContactCustomerAssociation
                {
                    ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                    CreatedOnUtc = DateTime.UtcNow,
                    CustomerId = createdAsContactForCustomerId,
                    EntityAssociationType = EntityAssociationType.Contact,
                }).ExecuteInsertAsync();
                
                // The customer is reloaded through the same dbCentre with the cache skipped, and
                // it is placed on the result before commit. When it exists, the contact is also
                // linked to the customer's owner account unless a type 10 link is already there.
                var customer = await CustomerCommand.GetCustomerAsync(createdAsContactForCustomerId, dbCentre, true);
                result.Customer = customer;
                if (customer?.Id > 0 && await dbCentre.ContactAccountAssociations.FullQuery(
                            @"select count(contactId) from Contacts_Accounts where contactId=@ContactId and AccountId=@AccountId and EntityAssociationType = 10 ")
                        .Params(new
                        {
                            ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                            AccountId = customer.OwnerAccountId
                        })
                        .ExecuteScalarAsync<int>() == 0)
                {
                    await dbCentre.ContactAccountAssociations.Insert(new ContactAccountAssociation()
                    {
                        EntityAssociationType = EntityAssociationType.Customer,
                        ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId,
                        CreatedOnUtc = DateTime.UtcNow,
                        AccountId = customer.OwnerAccountId
                    }).ExecuteInsertAsync();
                }
            }
            // Ids and Success are set only after Commit returns; an exception from Commit lands in
            // the general catch and leaves the result as Error.
            transaction.Commit();
            result.ContactId = newContactId > 0 ? newContactId : user.AssociatedContactId;
            result.UserId = newUserId;
            result.Result = UserActionResultDescriber.Success;
        }
        catch (TorroZoDbException torroZoDbException)
        {
            // Failures raised above, such as a duplicate login or a missing contact, are logged as
            // logic conflicts. Any other exception falls to the next catch and is logged as an
            // insert error. Both paths roll back and return the Error result.
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.LogicConflicts, torroZoDbException, torroZoDbException.Message);
            transaction.Rollback();
        }
        catch (Exception exception)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.InsertError, exception, exception.Message);
            transaction.Rollback();
        }
        finally
        {
            transaction?.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Creates a user for a customer, creating or reusing both the customer and the contact, and
    /// links them in one transaction. Exactly one of newContact and createdForContactId must be
    /// given, and the same holds for newCustomer and createdForCustomerId. A new object must not
    /// carry a positive Id. These checks, like the owner account check, throw TorroZoDbException
    /// before the transaction starts, so callers get an exception rather than an Error result.
    /// </summary>
    public static async Task<UserActionResult> CreateUserForCustomerAsync(
        TorroZoUser newUser,
        long ownerAccountId,
        Contact newContact = null,
        Customer newCustomer = null,
        Address newAddress = null,
        long createdBySiteId = 0,
        long createdForContactId = 0,
        long createdForCustomerId = 0,
        long[] createdWithCustomerGroupIds = null,
        string hashedPassword = null)
    {
        if (ownerAccountId <= 0) throw new TorroZoDbException("Invalid owner account id.");
        if (newCustomer != null) newCustomer.OwnerAccountId = ownerAccountId;
        
        if (newUser == null || newUser.Id > 0) throw new TorroZoDbException("Invalid user data.");
        // For example, a null newContact with createdForContactId 7 passes. A newContact together
        // with createdForContactId 7 throws, and so does passing neither.
        if ((newContact == null && createdForContactId <= 0) || (newContact != null && newContact.Id > 0) ||
            (newContact != null && createdForContactId > 0)) throw new TorroZoDbException("Invalid contact data.");
        if ((newCustomer == null && createdForCustomerId <= 0) || (newCustomer != null && newCustomer.Id > 0) ||
            (newCustomer != null && createdForCustomerId > 0)) throw new TorroZoDbException("Invalid customer data.");

        var result = new UserActionResult(UserActionResultDescriber.Error, 0);
        result.Result = UserActionResultDescriber.Error;

        using var dbCentre = new DbCentre();
        var transaction = await dbCentre.GetDbTransactionAsync();
        try
        {
            // The owner account must exist; otherwise the Error result is returned from inside the
            // try with nothing committed. The account's DefaultSalesChannelId is used below for a
            // new customer that has no sales channel.
            var accountInfo = await dbCentre.Accounts
                .Query<TorroZoAccount>("Id = @ownerAccountId")
                .Params(new { ownerAccountId }).FetchAsync<TorroZoAccount>();
            if (accountInfo == null || accountInfo.Id <= 0)
                return result;
            
            var customerId = createdForCustomerId; //customer may already exist, in which case a customer won't be created
            // A new customer is stored as Active under the owner account with the current UTC
            // time. If its insert returns no id, the method throws and everything is rolled back.
            if (newCustomer != null)
            {
                newCustomer.CreatedOnUtc = DateTime.UtcNow;
                newCustomer.Status = EntityStatus.Active;
                newCustomer.OwnerAccountId = ownerAccountId;
                if (newCustomer.AssociatedSalesChannelId <= 0)
                    newCustomer.AssociatedSalesChannelId = accountInfo.DefaultSalesChannelId;
                customerId = await dbCentre.Customers.Insert(newCustomer).ExecuteInsertAsync();
                if (customerId <= 0)
                    throw new TorroZoDbException("Customer creation is expected however failed when saving to the database.");
            }

            if (customerId > 0)
            {
                // Each positive group id in the array is inserted as its own link, repeats
                // included; zero and negative ids are skipped.
                if (createdWithCustomerGroupIds is {Length: > 0})
                {
                    foreach (var customerGroupId in createdWithCustomerGroupIds)
                    {
                        if (customerGroupId <= 0) continue;
                        await dbCentre.EntityCategoryCustomerInGroupAssociations.Insert(
                            new EntityCategoryCustomerInGroupAssociation
                            {
                                EntityCategoryId = customerGroupId,
                                EntityId = customerId,
                                CreatedOnUtc = DateTime.UtcNow
                            }).ExecuteAsync();
                    }
                }
                
                result.CustomerId = customerId;
                
                // Reads through the same dbCentre with the cache skipped, so the result carries
                // the customer row as it stands inside this transaction.
                result.Customer = await CustomerCommand.GetCustomerAsync(customerId, dbCentre, 
                    skipCache: true);

                // An address is stored only when it is new and has a first line. It becomes the
                // customer's billing, premise and shipping address and its default link. A failed
                // address insert does not raise an error; the link is simply not added.
                if (newAddress != null && newAddress.Id <= 0 && newAddress.AddressLine1.IsNotNullOrEmpty())
                {
                    newAddress.Status = EntityStatus.Active;
                    newAddress.OwnerCustomerId = customerId;
                    newAddress.IsBillingAddress = true;
                    newAddress.IsPremiseAddress = true;
                    newAddress.IsShippingAddress = true;
                    var newAddressId = await dbCentre.Addresses.Insert(newAddress).ExecuteInsertAsync();
                    if (newAddressId > 0)
                        await dbCentre.AddressOwnerCustomerAssociations.Insert(new AddressCustomerAssociation
                        {
                            AddressId = newAddressId,
                            CustomerId = customerId, IsDefault = true, IsDefaultBilling = true, IsDefaultShipping = true
                        }).ExecuteAsync();
                }
            }

            // When no new contact is given, the contact reused is createdForContactId, or the
            // user's AssociatedContactId when that value is not positive.
            var newContactId = createdForContactId > 0 ? createdForContactId : newUser.AssociatedContactId;
            // A new contact is stored as Active with the current UTC time, and a failed insert
            // throws. A created contact gets a Customer-type link to the owner account without any
            // check for an existing one.
            if (newContact != null)
            {
                newContact.CreatedOnUtc = DateTime.UtcNow;
                newContact.Status = EntityStatus.Active;
                newContactId = await dbCentre.Contacts.Insert(newContact).ExecuteInsertAsync();
                if (newContactId > 0)
                {
                    result.ContactId = newContactId;
                    //associate the new contact with the new/existing customer
                    var isPrimaryContact =
                        !((await dbCentre.ContactCustomerAssociations.Query<ContactCustomerAssociation>(
                                $"CustomerId = @customerId and entityAssociationType = @entityAssociationType and isPrimaryContact = 1")
                            .Params(new
                            {
                                customerId,
                                entityAssociationType = EntityAssociationType.Contact
                            }).FetchAsync<ContactCustomerAssociation>())?.ContactId > 0);
                    // The new contact becomes primary only when the customer has no primary
                    // Contact-type link yet. If a link with ContactId 42 is found, the negated
                    // test gives false. If none is found, the null result gives true.
                    await dbCentre.ContactCustomerAssociations.Insert(new ContactCustomerAssociation()
                    {
                        ContactId = newContactId,
                        CreatedOnUtc = DateTime.UtcNow,
                        CustomerId = customerId,
                        EntityAssociationType = EntityAssociationType.Contact,
                        Status = EntityStatus.Active,
                        IsPrimaryContact = isPrimaryContact,
                    }).ExecuteInsertAsync();

                    //associate new contact with the account
                    await dbCentre.ContactAccountAssociations.Insert(new ContactAccountAssociation
                        {
                            EntityAssociationType = EntityAssociationType.Customer,
                            ContactId = newContactId,
                            CreatedOnUtc = DateTime.UtcNow,
                            AccountId = ownerAccountId
                        })
                        .ExecuteInsertAsync();
                }
                else throw new TorroZoDbException("Contact creation is expected however failed when saving to the database.");
            }
            //if no new contact was created, associate the user to the existing one
            else if (newContactId > 0)
            {
                // For a reused contact, both links are looked up before inserting, so repeating
                // the call for the same contact, customer and account adds no duplicate rows. The
                // customer lookup filters on type 0 and the account lookup on type 10, and the
                // reused contact is not marked primary.
                result.ContactId = newContactId;
                //associate the new contact with the new/existing consumer
                if (await dbCentre.ContactCustomerAssociations.Query<ContactCustomerAssociation>(
                            "ContactId=@ContactId and CustomerId=@CustomerId and EntityAssociationType=0")
                        .Params(new {ContactId = newContactId, CustomerId = customerId})
                        .FetchAsync<ContactCustomerAssociation>() == null)
                {
                    await dbCentre.ContactCustomerAssociations.Insert(new ContactCustomerAssociation()
                    {
                        ContactId = newContactId,
                        CreatedOnUtc = DateTime.UtcNow,
                        CustomerId = customerId,
                        EntityAssociationType = EntityAssociationType.Contact,
                        Status = EntityStatus.Active
                    }).ExecuteInsertAsync();
                }

                //contact may already exist, check if contact is already associated with the account being linked to the user
                if (await dbCentre.ContactAccountAssociations.Query<ContactAccountAssociation>(
                            "ContactId=@ContactId and AccountId = @OwnerAccountId and EntityAssociationType = 10")
                        .Params(new
                        {
                            ContactId = newContactId,
                            OwnerAccountId = ownerAccountId
                        }).FetchAsync<ContactAccountAssociation>() == null)
                {
                    //if contact does not exist (abov condition), insert one
                    await dbCentre.ContactAccountAssociations.Insert(new ContactAccountAssociation()
                    {
                        EntityAssociationType = EntityAssociationType.Customer,
                        ContactId = newContactId,
                        CreatedOnUtc = DateTime.UtcNow,
                        AccountId = ownerAccountId
                    }).ExecuteInsertAsync();
                }
            }

            //check if user with associated login  already exist within the given account
            var queryText = "OwnerAccountId=@OwnerAccountId"
                            + " and (Email=@Email OR Username=@Username)"
                            + " and Status in (10,30)";
            // When the new customer has a sales channel, the duplicate check is narrowed to users
            // in that channel. Users with the same email or username in other channels of the
            // account are then not found.
            if (newCustomer?.AssociatedSalesChannelId > 0)
            {
                queryText += " and AssociatedSalesChannelId = @salesChannelId";
            }

            var existingUser = await dbCentre.Users.Query<TorroZoUser>(queryText)
                .Params(new
                {
                    OwnerAccountId = ownerAccountId,
                    SalesChannelId = newCustomer?.AssociatedSalesChannelId ?? 0,
                    Email = newUser.Email,
                    Username = newUser.Username
                }).FetchAsync<TorroZoUser>();
            // Duplicates are raised as plain exceptions whose message starts with "duplicate key"
            // and contains the clashing value. The general catch reads that text to choose the
            // result, and this email test runs before the username test.
            if (existingUser?.Email?.Equals(newUser.Email, StringComparison.OrdinalIgnoreCase) == true)
                throw new Exception("duplicate key: SendEmail: " + newUser.Email);
            if (existingUser?.Username?.Equals(newUser.Username, StringComparison.OrdinalIgnoreCase) == true)
                throw new Exception("duplicate key: Username: " + newUser.Username);

            // The contact, customer and address rows above are already written in this
            // transaction, so a failure here rolls them back too.
            var newUserId = await dbCentre.Users.Insert(newUser).ExecuteInsertAsync();
            if (newUserId <= 0)
                throw new TorroZoDbException("Unable to create user.");

            if (hashedPassword.IsNotNullOrEmpty())
            {
                //user may be created without a password, i.e with request OTP enabled, or with external login provider
                await dbCentre.ExecuteAsync(
                    "update users set passwordhash=@passwordHash, securityStamp=@securityStamp where id=@userId",
                    new
                    {
                        passwordHash = hashedPassword,
                        securityStamp = Guid.NewGuid().ToString("D"),
                        userId = newUserId
                    });
            }

            // The user is linked to whichever contact was created or reused; without a positive
            // contact id, no link is made.
            if (newContactId > 0)
                await dbCentre.ContactUserAssociations.Insert(new ContactUserAssociation
                {
                    ContactId = newContactId,
                    CreatedOnUtc = DateTime.UtcNow,
                    EntityAssociationType = EntityAssociationType.Contact,
                    UserId = newUserId
                }).ExecuteInsertAsync();
         
            // Ids and Success are filled only after Commit. result.CustomerId and result.Customer
            // were set earlier and stay on the result even when a later step fails.
            transaction.Commit();
            result.ContactId = newContactId;
            result.UserId = newUserId;
            result.Result = UserActionResultDescriber.Success;
        }
        catch (TorroZoDbException exception)
        {
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.LogicConflicts, exception, exception.Message);
            transaction.Rollback();
        }
        catch (Exception exception)
        {
            if(exception.Message.Contains("duplicate key"))
            {
                if(exception.Message.ToLower().Contains(newUser.Username.ToLower()))
                    result.Result = UserActionResultDescriber.DuplicateUsernameFailed;
                if(exception.Message.ToLower().Contains(newUser.Email.ToLower()))
                    result.Result = UserActionResultDescriber.DuplicateEmailFailed;
            }
            OeCore.LogError(OeCore.Presets.LogEventIds.Database.InsertError, exception, exception.Message);
            transaction.Rollback();
        }
        finally
        {
            transaction?.Dispose();
        }
		// A Stripe customer-creation job is queued only when the run succeeded and created a new
		// customer, after the transaction is closed, so a rolled-back customer is not queued. The
		// job receives result.CustomerId.
		if (result.Result == UserActionResultDescriber.Success && newCustomer != null)
			OeCore.Instance.QueueJob<Stripe.Customer>(Common.Workflows.JobQueueType.CustomerCreatedOnStripe, result.CustomerId);
        return result;
    }

    /// <summary>
    /// Reads the stamp column directly for a positive id; zero or negative ids return null without
    /// a query.
    /// </summary>
    public static async Task<string> GetSecurityStampAsync(long userId)
    {
        if (userId <= 0) return null;
        using var db = new DbCentre();
        return await db.FetchAsync<string>(
            "select securitystamp from users where id=@UserId",
            new {UserId = userId});
    }

    /// <summary>
    /// Overwrites the stamp for a positive id. This is the only instance method here, and it does
    /// not report whether a row changed.
    /// </summary>
    public async Task SetSecurityStampAsync(long userId, string securityStamp)
    {
        if (userId <= 0) return;
        using var db = new DbCentre();
        await db.ExecuteAsync("update users set securitystamp=@SecurityStamp where id=@UserId",
            new {UserId = userId, SecurityStamp = securityStamp});
    }

    /// <summary>
    /// Returns the stored hash straight from the table, without the user index; a non-positive id
    /// returns null.
    /// </summary>
    public static async Task<string> GetPasswordHashAsync(long userId)
    {
        if (userId <= 0) return null;
        using var db = new DbCentre();
        return await db.FetchAsync<string>(
            "select passwordhash from users where id=@UserId",
            new {UserId = userId});
    }

    /// <summary>
    /// Returns true when the update changed at least one row, so an unknown id gives false. The
    /// security stamp is left unchanged.
    /// </summary>
    public static async Task<bool> SetPasswordHashAsync(long userId, string passwordHash)
    {
        if (userId <= 0) return false;
        using var db = new DbCentre();
        return await db.ExecuteAsync("update users set passwordhash=@PasswordHash where id=@UserId",
                   new {UserId = userId, PasswordHash = passwordHash}) > 0;
    }

    /// <summary>
    /// Uses the platform index unless skipCache is set. On a miss or a skip it queries the database
    /// and re-indexes the found user without awaiting the index write. A non-positive id returns
    /// null.
    /// </summary>
    public static async Task<TorroZoUser> GetUserAsync(long id, bool skipCache = false)
    {
        if (id <= 0) return null;
        var userInfo = skipCache ? null : await PlatformIndex.GetFromIndexAsync<TorroZoUser>(id);
        if (userInfo?.Id > 0) return userInfo;

        using var db = new DbCentre();
        userInfo = await db.Users.Query<TorroZoUser>(condition: "Id = @Id")
            .Params(new {Id = id}).FetchAsync<TorroZoUser>();
        if (userInfo?.Id > 0)
            ThreadUtils.RunInBackgroundAndForget(PlatformIndex.IndexItAsync(userInfo));
        return userInfo;
    }

    /// <summary>
    /// Finds a user by normalized email, or by normalized username only when no email is given,
    /// excluding status 0, 20 and 90. With a positive owner account, the search is limited to that
    /// account; otherwise the first match by Id descending is taken. A supplied password must
    /// verify or null is returned; without a password, the user is returned unchecked.
    /// </summary>
    public static async Task<TorroZoUser> GetUserByNameAsync(
        long ownerAccountId, string normalizedUsername = null, string normalizedEmail = null, string password = null)
    {
        if (normalizedEmail.IsNullOrEmpty() && normalizedUsername.IsNullOrEmpty()) return null;
        TorroZoUser user = null;
        try
        {
            using var db = new DbCentre();
            if (normalizedEmail.IsNotNullOrEmpty())
            {
                // ISNULL treats a row with no owner as owner 1; for example, such a row is found
                // when ownerAccountId is 1.
                user = ownerAccountId > 0
                    ? await db.Users.Query<TorroZoUser>(
                        "ISNULL(OwnerAccountId,1) = @OwnerAccountId AND NormalizedEmail = @NormalizedEmail and Status not in (0,20,90)")
                        .Params(new {NormalizedEmail = normalizedEmail, OwnerAccountId = ownerAccountId}).FetchAsync<TorroZoUser>()
                    : await db.Users.Query<TorroZoUser>(
                            condition:
                            "NormalizedEmail = @NormalizedEmail and Status not in (0,20,90)",
                            orderBy: "Id desc")
                        .Params(new {NormalizedEmail = normalizedEmail}).FetchAsync<TorroZoUser>();
            }
            else if (normalizedUsername.IsNotNullOrEmpty())
            {
                user = ownerAccountId > 0
                    ? await db.Users
                        .Query<TorroZoUser>(
                            "ISNULL(OwnerAccountId,1) = @OwnerAccountId AND NormalizedUserName = @NormalizedUserName and Status not in (0,20,90)")
                        .Params(new {NormalizedUserName = normalizedUsername, OwnerAccountId = ownerAccountId})
                        .FetchAsync<TorroZoUser>()
                    : await db.Users.Query<TorroZoUser>(
                            condition: "NormalizedUserName = @NormalizedUserName and Status not in (0,20,90)",
                            orderBy: "Id desc")
                        .Params(new {NormalizedUserName = normalizedUsername}).FetchAsync<TorroZoUser>();
            }

            // The stored hash is read by a separate column query rather than taken from the
            // fetched user.
            if (password.IsNotNullOrEmpty() && user?.Id > 0)
            {
                //users in 2017 were migrated to 2020, these users password-hash was used has salt then the the previous password
                //was combines and was md5 hashed 
                //we now need to update the password as per the standard from identity framework
                var passwordHash = await db.Users.Query<TorroZoUser>("id = @UserId", null, new[] {"PasswordHash"})
                    .Params(new {UserId = user.Id}).FetchAsync<string>();
                // An empty hash sends the check to the migration log. If the MD5 of the supplied
                // password equals the logged value, the hash is replaced with a current
                // Crypto.HashPassword hash and a new security stamp, and the user is returned. Any
                // other outcome, including a missing log row, sets user to null.
                if (passwordHash.IsNullOrEmpty())
                {
                    // this users is from 2017 migration and before
                    var md5HashConcat = await db.Users2017MigrationDataLog.Query<Users2017MigrationDataLog>(condition: "NewUserId=@userId")
                        .Params(new {userId = user.Id}).FetchAsync<Users2017MigrationDataLog>();
                    if(md5HashConcat is not null && md5HashConcat.Md5Password.IsNotNullOrEmpty())
                    {
                        //match the hashed and org password
                        if (EncryptHelper.MD5Encrypt(password) == md5HashConcat.Md5Password)
                        {
                            //this user is from 2017 migration, convert the password hash to the latest standard
                            var migratedPasswordHash = Crypto.HashPassword(password);
                            // SetPasswordHashAsync uses its own DbCentre; the statement that
                            // follows, on db, writes the same hash together with a fresh security
                            // stamp.
                            await SetPasswordHashAsync(user.Id, migratedPasswordHash);
                            await db.ExecuteAsync(
                                "update users set passwordhash=@passwordHash, securityStamp=@securityStamp where id=@userId",
                                new {passwordHash = migratedPasswordHash, securityStamp = Guid.NewGuid().ToString("D"), userId = user.Id});

                            return user;
                        }

                        user = null;
                    }

                    user = null;
                }
                else
                {
                    //standard latest passvword hash is used that the default identity login
                    var passwordCheck = Crypto.VerifyHashedPassword(passwordHash, password);
                    // SuccessRehashNeeded keeps the user and stores a fresh hash of the same
                    // password, leaving the stamp unchanged. Failed clears the user, and plain
                    // Success changes nothing.
                    if (passwordCheck is PasswordVerificationResult.SuccessRehashNeeded)
                    {
                        var newPasswordHash = Crypto.HashPassword(password);
                        await SetPasswordHashAsync(user.Id, newPasswordHash);
                    }
                    else if (passwordCheck is PasswordVerificationResult.Failed)
                    {
                        user = null;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are logged as critical and rethrown, so callers see the exception rather than
            // a null user.
            OeCore.LogCritical(exception.Message, exception);
            throw;
        }

        return user;
    }

    /// <summary>
    /// Returns the user that has a UserLogins row matching both the given provider key and provider
    /// name. A null login info, or an empty provider or key, returns null without a query.
    /// </summary>
    public static async Task<TorroZoUser> GetUserAsync(UserLogin loginInfo)
    {
        if (loginInfo == null || loginInfo.LoginProvider.IsNullOrEmpty() ||
            loginInfo.ProviderKey.IsNullOrEmpty())
            return null;
        using var db = new DbCentre();
        //try reading from external logins
        return await db.Users.Query<TorroZoUser>(condition:
                " (select count(UserId) from UserLogins Where UserId=vw_Users.Id and providerkey=@ProviderKey and loginProvider=@LoginProvider) > 0")
            .Params(new {loginInfo.ProviderKey, loginInfo.LoginProvider}).FetchAsync<TorroZoUser>();
    }

    /// <summary>
    /// Updates every mapped column except creation time, password hash, security stamp and
    /// concurrency stamp, then optionally sets a new hash with a fresh stamp. A null user, a
    /// non-positive Id, no updated row or a failed hash update returns an Error result. Success
    /// commits and returns the user reloaded with the cache skipped. There is no catch, so
    /// exceptions reach the caller once the finally block has disposed the transaction.
    /// </summary>
    public static async Task<UserActionResult> UpdateUserAsync(TorroZoUser user, string hashedPassword = null)
    {
        if (user == null || user.Id <= 0) return new UserActionResult(UserActionResultDescriber.Error, user?.Id ?? 0, user: user);
        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();
        try
        {
            if (await db.Users.Update(user, "Id=@Id", excludedColumns: new[]
                    {
                        nameof(TorroZoUser.CreatedOnUtc), "PasswordHash", "SecurityStamp",
                        "ConcurrencyStamp"
                    })
                    .ExecuteAsync() <= 0)
                return new UserActionResult(UserActionResultDescriber.Error, user.Id, user: user);

            if (hashedPassword.IsNotNullOrEmpty())
            {
                if (await db.ExecuteAsync(
                            "update users set passwordhash=@passwordHash, securityStamp=@securityStamp where id=@userId",
                            new {passwordHash = hashedPassword, securityStamp = Guid.NewGuid().ToString("D"), userId = user.Id}) <=
                    0)
                    return new UserActionResult(UserActionResultDescriber.Error, user.Id, user: user);

                transaction.Commit();
                // Reloading with skipCache reads the committed row instead of the index entry, and
                // GetUserAsync then refreshes the index in the background.
                user = await GetUserAsync(user.Id, skipCache: true);
                return new UserActionResult(UserActionResultDescriber.Success, user.Id,
                    user.AssociatedContactId, user: user);
            }

            transaction.Commit();
            user = await GetUserAsync(user.Id, skipCache: true);
            return new UserActionResult(UserActionResultDescriber.Success, user.Id, user.AssociatedContactId, 0, user);
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Fetches the user whose Id is the account's primaryAdminUserId in vw_Accounts. A non-positive
    /// account id returns null without a query.
    /// </summary>
    public static async Task<TorroZoUser> GetPrimaryAdminUserAsync(long accountId)
    {
        if (accountId <= 0) return null;
        using var db = new DbCentre();
        return await db.Users.Query<TorroZoUser>(condition:
                "Id = (select primaryAdminUserId from vw_Accounts where Id = @accountId)")
            .Params(new {accountId}).FetchAsync<TorroZoUser>();
    }

    /// <summary>
    /// Lists an account's users one page at a time, newest Id first. Status defaults to Active when
    /// not given. The associated account, customer and contact filters apply only when positive. A
    /// non-positive ownerAccountId returns an empty collection without a query.
    /// </summary>
    public static async Task<TorroZoUserCollection> GetUsersAsync(
        int pageIndex, int pageSize, long ownerAccountId,
        long associatedAccountId = 0, long associatedCustomerId = 0, long associatedContactId = 0,
        string searchKeyword = null,
        EntityStatus? entityStatus = null)
    {
        var users = new TorroZoUserCollection();
        if (ownerAccountId > 0) // no account id was mentioned.. so the result cannot be valid
        {
            using var db = new DbCentre();
            var queryText = "ownerAccountId = @ownerAccountId";
            entityStatus ??= EntityStatus.Active;
            queryText += " and status = @entityStatus";

            if (associatedAccountId > 0)
                queryText += " and associatedAccountId = @associatedAccountId";
            if (associatedCustomerId > 0)
                queryText += " and associatedCustomerId = @associatedCustomerId";
            if (associatedContactId > 0)
                queryText += " and associatedContactId = @associatedContactId";
            // The keyword stays a parameter and is wrapped in % signs by SQL concatenation; for
            // example, "ann" matches a first name "Joanna", an email or a phone number containing
            // it.
            if (searchKeyword.IsNotNullOrEmpty())
                queryText += " and (associatedContactFirstName like '%' + @searchKeyword + '%' " +
                             " or associatedContactLastName like '%' + @searchKeyword + '%' " +
                             " or email like '%' + @searchKeyword + '%' " +
                             " or phoneNumber like '%' + @searchKeyword + '%' )";
            const string orderBy = "Id desc";

            users = await db.Users.Query<TorroZoUser>(condition: queryText)
                .Params(new
                {
                    ownerAccountId, associatedAccountId, associatedCustomerId, associatedContactId,
                    searchKeyword, entityStatus
                })
                .Paginated(pageIndex, pageSize, orderBy).FetchAsync<TorroZoUser, TorroZoUserCollection>();
        }

        return users;
    }
}

/*
 * Reads and writes postal addresses and their links to accounts, customers and contacts, and keeps
 * a per-customer and per-contact list in PlatformIndex in step with the database.
 * GetAddressesAsync serves one customer's or one contact's unpaged list from that index when it
 * can, filtering it in memory. Otherwise it builds a SQL where clause from the same filters and
 * schedules index rebuilds. Create, update and delete run their writes inside one DbCentre
 * transaction, and UpdateDefaultAddressAssociationsAsync keeps the association rows and their
 * one-default-per-kind flags on that same connection. Afterwards the contact's list is rebuilt in
 * the background, the customer's rebuild is awaited, and the single address is reloaded with
 * skipCache so its own index entry is refreshed.
 */
using System.Collections.Generic;
using System.Data;
using TorroZo.Common.Addresses;
using TorroZo.Data.Accounts;
using TorroZo.Data.Countries;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Addresses;

/// <summary>
/// Holds no state. Each public method that reaches the database opens its own DbCentre.
/// UpdateDefaultAddressAssociationsAsync is the only method handed the caller's DbCentre, so its
/// writes run on the connection that holds the caller's transaction.
/// </summary>
public class AddressCommand
{
    /// <summary>
    /// Returns the addresses of the given owners, narrowed by keyword, status, country, location,
    /// owner kind and purpose. The result comes from the owner's cached list when the request
    /// qualifies, otherwise from a paged SQL query. On the cached path TotalRecordsCount is set
    /// here; on the SQL path the fetched collection is returned as is.
    /// </summary>
    public static async Task<AddressCollection> GetAddressesAsync(AddressQuery filters)
    {
        // Trimming here makes both the in-memory match and the LIKE clause below use the same
        // keyword text.
        filters.NameKeywords = filters.NameKeywords?.Trim();
        //default result if no filter/owners found.
        var result = new AddressCollection();
        // Without at least one owner id above zero the method returns an empty collection and
        // never queries the database, so it cannot list every address.
        if (filters.OwnerAccountId <= 0 // means no account ownership filter
            && filters.OwnerContactId <= 0 // means no contact ownership filter
            && filters.OwnerCustomerId <= 0 // means no customer ownership filter
           )
        {
            return result;
        }
        // The index is tried only when SkipCache is false, no account owner is given, customer and
        // contact are not both set, and PageSize is zero or less. For example, customer 7 alone
        // with PageSize 0 qualifies. Customer 7 together with contact 3, or any paged request,
        // goes straight to SQL.
        AddressCollection retval = null;
        
        // the cache holds one customer's or contact's addresses, unpaged
        if (filters.SkipCache == false
            && filters.OwnerAccountId <= 0 && (filters.OwnerCustomerId <= 0 || filters.OwnerContactId <= 0)
            && filters.PageSize <= 0)
        {
            // Given the condition above, at most one of the two ids is above zero here, so this
            // branch and the contact branch never compete.
            if (filters.OwnerCustomerId > 0)
            {
                retval = await PlatformIndex.GetFromIndexAsync<Address, AddressCollection>(
                    AddressCollection.GetAddressesByCustomerIndexId(filters.OwnerCustomerId));
            }
            else if (filters.OwnerContactId > 0)
            {
                retval = await PlatformIndex.GetFromIndexAsync<Address, AddressCollection>(
                    AddressCollection.GetAddressesByContactIndexId(filters.OwnerContactId));
            }

            // A missing index entry or an empty cached list falls through to the database query,
            // so an owner with no addresses is always read from SQL.
            if (retval?.Count > 0)
            {
                // The cached list holds addresses of every status, because the rebuild queries do
                // not filter on status. Status is therefore filtered here, defaulting to Active as
                // the SQL path does. The filters build a deferred LINQ chain that runs only when
                // it is counted or copied below.
                var indexedAddresses = retval?.Where(item => item.Status == (filters.Status ?? EntityStatus.Active));
                if (filters.NameKeywords.IsNotNullOrEmpty())
                {
                    // Case-insensitive substring match on four fields, the in-memory counterpart
                    // of the LIKE clause further down. An address passes if any one non-empty
                    // field contains the keyword; for example, "high" matches an AddressLine1 of
                    // "12 High Street".
                    indexedAddresses = indexedAddresses.Where(item =>
                        new[] { item.Name, item.ContactFullName, item.ContactPhoneNumber, item.AddressLine1 }.Any(text =>
                            text.IsNotNullOrEmpty() && text.Contains(filters.NameKeywords,
                                StringComparison.InvariantCultureIgnoreCase))
                    );
                }
                if (filters.CountryId > 0)
                {
                    indexedAddresses = indexedAddresses.Where(item => item.CountryId == filters.CountryId);
                }

                if (filters.AddressLocationId > 0)
                {
                    indexedAddresses = indexedAddresses.Where(item => item.AddressLocationId == filters.AddressLocationId);
                }

                // These flags narrow the list by which owner ids are set on the address. Combining
                // them can leave nothing: AccountAddressOnly requires no contact owner, while
                // ContactAddressOnly requires one.
                if (filters.AccountAddressOnly)
                {
                    indexedAddresses = indexedAddresses.Where(item => item.OwnerAccountId > 0 && item.OwnerCustomerId <= 0 && item.OwnerContactId <= 0);
                }

                if (filters.CustomerAddressOnly)
                {
                    indexedAddresses = indexedAddresses.Where(item => item.OwnerCustomerId > 0 && item.OwnerContactId <= 0);
                }

                if (filters.ContactAddressOnly)
                {
                    indexedAddresses = indexedAddresses.Where(item => item.OwnerContactId > 0);
                }

                if (filters.AddressPurposes?.Count > 0)
                {
                    var purposes = filters.AddressPurposes;
                    // An address passes if it carries any one of the requested purposes. For
                    // example, [Billing, Premise] keeps an address that is only a billing address.
                    // A requested value other than these three matches nothing here, while the SQL
                    // path adds no clause for it.
                    bool Selector(Address o)
                    {
                        if (purposes.Contains(AddressPurpose.Billing) && o.IsBillingAddress) return true;
                        if (purposes.Contains(AddressPurpose.Shipping) && o.IsShippingAddress) return true;
                        if (purposes.Contains(AddressPurpose.Premise) && o.IsPremiseAddress) return true;
                        return false;
                    }

                    indexedAddresses = indexedAddresses.Where(Selector);
                }
                // Count() runs the whole filter chain once and AddRange runs it a second time,
                // each time over the cached list.
                if (indexedAddresses != null && indexedAddresses.Count() > 0)
                {
                    result.AddRange(indexedAddresses);
                }
                // Nothing is paged on the cached path, so the total equals the number returned.
                result.TotalRecordsCount = result.Count;
                return result;
            }
        }
        //Querying from Database
        await using var db = new DbCentre();
       
        // Owner conditions form one parenthesised group, which the early return guarantees is
        // non-empty. With contact 3 and customer 7 and RequireMatchAllOwners false, the group is
        // "(OwnerContactId = @ownerContactId or OwnerCustomerId = @OwnerCustomerId )". With
        // RequireMatchAllOwners true, the two conditions are joined by "and" instead.
        var query = "(";
        var ownerQuery = new List<string>();
        if (filters.OwnerContactId > 0)
        {
            ownerQuery.Add("OwnerContactId = @ownerContactId");
        }
        if (filters.OwnerCustomerId > 0)
        {
            ownerQuery.Add("OwnerCustomerId = @OwnerCustomerId");
        }
        if (filters.OwnerAccountId > 0)
        {
            ownerQuery.Add("OwnerAccountId = @ownerAccountId");
        }
        if (filters.RequireMatchAllOwners)
        {
            query += string.Join(" and ",ownerQuery);
        }
        else
        {
            query += string.Join(" or ", ownerQuery);
        }
        query += " )";

        // The keyword travels as a parameter and the % wildcards are concatenated in SQL, so the
        // text itself is not spliced into the query string.
        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            query +=
                " and (name like '%'+@nameKeywords+'%' or contactFullName like '%'+@nameKeywords+'%' or contactPhoneNumber like '%'+@nameKeywords+'%' or addressLine1 like '%'+@nameKeywords+'%')";
        }

        // Without a requested status, the Active value is written into the SQL as its integer,
        // which matches the in-memory default on the cached path.
        if (filters.Status.HasValue)
        {
            query += " and status = @status";
        }
        else
        {
            query += " and status = " + (int)EntityStatus.Active;
        }

        if (filters.AccountAddressOnly)
        {
            query += " and OwnerAccountId>0 and ISNULL(OwnerCustomerId,0)=0 and ISNULL(OwnerContactId,0)=0";
        }

        if (filters.CustomerAddressOnly)
        {
            query += " and OwnerCustomerId>0 and ISNULL(OwnerContactId,0)=0";
        }

        if (filters.ContactAddressOnly)
        {
            query += " and OwnerContactId>0";
        }

        // Each recognised purpose adds one flag test, and the tests are joined with or, so a row
        // matches any requested purpose. If none of the values map to a flag, no purpose clause is
        // added at all.
        if (filters.AddressPurposes?.Count > 0)
        {
            var purposeQuery = new List<string>();
            foreach (var purpose in filters.AddressPurposes)
            {
                switch (purpose)
                {
                    case AddressPurpose.Billing:
                        purposeQuery.Add("IsBillingAddress = 1");
                        break;
                    case AddressPurpose.Shipping:
                        purposeQuery.Add("IsShippingAddress = 1");
                        break;
                    case AddressPurpose.Premise:
                        purposeQuery.Add("IsPremiseAddress = 1");
                        break;
                }
            }

            if (purposeQuery?.Count > 0)
            {
                query += " and (" + string.Join(" or ", purposeQuery) + ")";
            }
        }

        if (filters.CountryId > 0)
        {
            query += "  and countryId = @countryId";
        }

        if (filters.AddressLocationId > 0)
        {
            query += "  and addressLocationId = @addressLocationId";
        }

        // Static addresses and static copies are always excluded, the same exclusion the rebuild
        // queries use. That is why the cached lists already lack them.
        query += " and ISNULL(StaticCopyOfAddressId,0)=0 and IsStaticAddress=0";
        // Rows are ordered by name, then by newest id, and cut to PageIndex and PageSize. The @
        // placeholders are bound from the filters object.
        result = await db.Addresses
            .Query(query)
            .Paginated(filters.PageIndex, filters.PageSize, " name asc, id desc")
            .Params(filters)
            .FetchAsync<Address, AddressCollection>();

        // Every database read, including paged and multi-owner ones, schedules rebuilds of the
        // contact and customer lists. This lets a later unpaged single-owner call be served from
        // the index. The current result does not wait for those rebuilds.
        if (filters.OwnerContactId > 0)
        {
            ThreadUtils.RunInBackgroundAndForget(RebuildContactAddressesCacheAsync(filters.OwnerContactId));
        }

        if (filters.OwnerCustomerId > 0)
        {
            ThreadUtils.RunInBackgroundAndForget(RebuildCustomerAddressesCacheAsync(filters.OwnerCustomerId));
        }
        return result;

    }

    /// <summary>
    /// Loads all non-static addresses of one contact, whatever their status, and schedules storing
    /// them under the contact's index id. It returns the fetched collection. For an id of zero or
    /// less it returns an empty collection without touching the database or the index.
    /// </summary>
    public static async Task<AddressCollection> RebuildContactAddressesCacheAsync(long ownerContactId)
    {
        var retval = new AddressCollection();
        if (ownerContactId > 0)
        {
            await using var db = new DbCentre();
            var query = "ISNULL(StaticCopyOfAddressId,0)=0 and IsStaticAddress=0 and ownerContactId=@ownerContactId";
            retval = await db.Addresses
                .Query(query)
                .Params(new { ownerContactId })
                .FetchAsync<Address, AddressCollection>();
            // Any non-null fetch result is handed to IndexItAsync, including an empty list.
            // Indexing runs in the background, so the caller gets the list before the index write
            // finishes.
            if (retval?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(retval.IndexItAsync(
                    AddressCollection.GetAddressesByContactIndexId(ownerContactId)));
            }
        }

        return retval;
    }

    /// <summary>
    /// Same as the contact rebuild, but keyed by customer id and the customer index id.
    /// GetAddressesAsync checks this customer list before the contact list.
    /// </summary>
    public static async Task<AddressCollection> RebuildCustomerAddressesCacheAsync(long ownerCustomerId)
    {
        var retval = new AddressCollection();
        if (ownerCustomerId > 0)
        {
            await using var db = new DbCentre();
            var query = "ISNULL(StaticCopyOfAddressId,0)=0 and IsStaticAddress=0 and ownerCustomerId=@ownerCustomerId";
            retval = await db.Addresses
                .Query(query)
                .Params(new { ownerCustomerId })
                .FetchAsync<Address, AddressCollection>();
            if (retval?.Count >= 0)
            {
                ThreadUtils.RunInBackgroundAndForget(retval.IndexItAsync(
                    AddressCollection.GetAddressesByCustomerIndexId(ownerCustomerId)));
            }
        }

        return retval;
    }

    /// <summary>
    /// Returns null when there is no country above zero, no owner, or when the insert yields no new
    /// key. Otherwise the address is stored as Active with an upper-cased postcode, for example
    /// "sw1a 1aa" becoming "SW1A 1AA". It then returns the address reloaded from the database.
    /// </summary>
    public static async Task<Address> CreateAddressAsync(Address address)
    {
        if (!(address?.CountryId > 0)
            || address.HasAtLeastOneOwner() != true)
        {
            return null;
        }

        address.Status = EntityStatus.Active;
        address.ZipPostcode = address.ZipPostcode?.ToUpper();
        await using var db = new DbCentre();
        // The address row and its association rows are written in this one transaction. The early
        // return after a failed insert leaves it uncommitted.
        using var transaction = await db.GetDbTransactionAsync();
        var newId = await db.Addresses
            .Insert<Address, Address>(address, grabKey: true)
            .ExecuteInsertAsync();
        var result = newId > 0;
        if (result == false)
        {
            return null;
        }

        address.Id = newId;
        // Static addresses get no owner association rows and no default-flag handling.
        if (address.IsStaticAddress == false)
        {
            result = await UpdateDefaultAddressAssociationsAsync(address, db);
        }

        // lets save the changes
        if (result == true)
        {
            // Commits only when the insert succeeded and, for non-static addresses, the
            // association step returned true. Otherwise the transaction is disposed without a
            // commit.
            transaction.Commit();
        }

        // These cache rebuilds and the reload run whether or not the commit above happened. The
        // contact list is rebuilt in the background, while the customer rebuild is awaited.
        if (address.OwnerContactId > 0)
        {
            ThreadUtils.RunInBackgroundAndForget(RebuildContactAddressesCacheAsync(address.OwnerContactId));
        }

        if (address.OwnerCustomerId > 0)
        {
            await RebuildCustomerAddressesCacheAsync(address.OwnerCustomerId);
        }

        // skipCache forces a database read, so the returned address reflects the stored row and
        // its single-address index entry is rewritten.
        return await GetAddressAsync(newId, true);
    }

    /// <summary>
    /// For each owner set on the address, in the order contact, customer, account, three steps run.
    /// First, the default flags are cleared on that owner's other addresses when this address
    /// claims a default. Then this address's own association row is looked up. Finally that row is
    /// updated or inserted. Everything runs on the caller's db, so it shares the caller's
    /// transaction.
    /// </summary>
    private static async Task<bool> UpdateDefaultAddressAssociationsAsync(Address address, DbCentre db)
    {
        const string queryUpdateDefaultsContactAddress =
            "Update AddressOwners_Contacts  set IsDefault=0 where AddressId <> @addressId and contactId = @contactId";
        const string queryUpdateDefaultsContactShippingAddress =
            "Update AddressOwners_Contacts  set IsDefaultShipping=0 where AddressId <> @addressId and contactId = @contactId";
        const string queryUpdateDefaultsContactBillingAddress =
            "Update AddressOwners_Contacts  set IsDefaultBilling=0 where AddressId <> @addressId and contactId = @contactId";
        const string queryUpdateDefaultsCustomerAddress =
            "Update AddressOwners_Customers  set IsDefault=0 where AddressId <> @addressId and customerId = @customerId";
        const string queryUpdateDefaultsCustomerShippingAddress =
            "Update AddressOwners_Customers  set IsDefaultShipping=0 where AddressId <> @addressId and customerId = @customerId";
        const string queryUpdateDefaultsCustomerBillingAddress =
            "Update AddressOwners_Customers  set IsDefaultBilling=0 where AddressId <> @addressId and customerId = @customerId";
        const string queryUpdateDefaultsAccountAddress =
            "Update AddressOwners_Accounts  set IsDefault=0 where AddressId <> @addressId and accountId = @accountId";
        const string queryUpdateDefaultsAccountShippingAddress =
            "Update AddressOwners_Accounts  set IsDefaultShipping=0 where AddressId <> @addressId and accountId = @accountId";
        const string queryUpdateDefaultsAccountBillingAddress =
            "Update AddressOwners_Accounts  set IsDefaultBilling=0 where AddressId <> @addressId and accountId = @accountId";
        const string queryCheckContactAssociation =
            " AddressId = @addressId and contactId = @contactId";
        // success starts true and the contact branch overwrites it. The customer and account
        // branches write their association rows only while it is still true. Once an insert or
        // update reports no affected rows, it stays false and later association writes are
        // skipped. The default-clearing updates never change it.
        var success = true;

        if (address.OwnerContactId > 0)
        {
            //if there are default setting for the address clear default settings of other addresses, we want only one address to be default (per type)
            if (address.IsDefaultContactAddress == true)
            {
                // For example, contact 3 has address 10 as its default, and address 11 is saved
                // with IsDefaultContactAddress true. This clears IsDefault on the row for address
                // 10 only, because of AddressId <> @addressId. The row for address 11 is left for
                // the insert or update below. A null or false flag skips the clearing.
                await db.AddressOwnerContactAssociations
                    .FullQuery(queryUpdateDefaultsContactAddress)
                    .Params(new { addressId = address.Id, contactId = address.OwnerContactId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultContactShippingAddress == true)
            {
                await db.AddressOwnerContactAssociations
                    .FullQuery(queryUpdateDefaultsContactShippingAddress)
                    .Params(new { addressId = address.Id, contactId = address.OwnerContactId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultContactBillingAddress == true)
            {
                await db.AddressOwnerContactAssociations
                    .FullQuery(queryUpdateDefaultsContactBillingAddress)
                    .Params(new { addressId = address.Id, contactId = address.OwnerContactId })
                    .ExecuteAsync();
            }

            // Fetches this address's own link to the contact, to choose between updating and
            // inserting.
            var contactAssociation = await db.AddressOwnerContactAssociations
                .Query(queryCheckContactAssociation)
                .Params(new { addressId = address.Id, contactId = address.OwnerContactId })
                .FetchAsync<AddressContactAssociation>();
            // An existing row is rewritten only when one of its three flags differs from the
            // address. When all match, no write happens and success keeps its value. An update
            // that touches no rows sets success to false.
            if (contactAssociation?.ContactId > 0)
            {
                if (contactAssociation.IsDefault != address.IsDefaultContactAddress
                    || contactAssociation.IsDefaultBilling != address.IsDefaultContactBillingAddress
                    || contactAssociation.IsDefaultShipping != address.IsDefaultContactShippingAddress)
                {
                    var queryUpdateAssociation =
                        "Update AddressOwners_Contacts  set IsDefault=@isDefault, IsDefaultShipping = @isDefaultShipping, isDefaultBilling = @isDefaultBilling where AddressId = @addressId and contactId = @contactId";
                    var retVal = await db.AddressOwnerContactAssociations
                        .FullQuery(queryUpdateAssociation)
                        .Params(new
                        {
                            addressId = address.Id,
                            contactId = address.OwnerContactId,
                            isDefault = address.IsDefaultContactAddress,
                            isDefaultBilling = address.IsDefaultContactBillingAddress,
                            isDefaultShipping = address.IsDefaultContactShippingAddress
                        })
                        .ExecuteAsync();
                    success = retVal > 0;
                }
            }
            else //added association first time
            {
                // No link exists yet, so one row is inserted carrying the address's three contact
                // default flags.
                var queryInsertAssociation = db.AddressOwnerContactAssociations
                    .Insert<AddressContactAssociation, AddressContactAssociation>(new AddressContactAssociation
                    {
                        AddressId = address.Id,
                        ContactId = address.OwnerContactId,
                        IsDefault = address.IsDefaultContactAddress,
                        IsDefaultBilling = address.IsDefaultContactBillingAddress,
                        IsDefaultShipping = address.IsDefaultContactShippingAddress
                    });
                var retVal = await queryInsertAssociation.ExecuteAsync();
                success = retVal > 0;
            }
        }

        // Same pattern as the contact branch, for the customer link. The clearing updates still
        // run when success is already false; only the insert or update of this address's own row
        // is skipped.
        if (address.OwnerCustomerId > 0)
        {
            if (address.IsDefaultCustomerAddress == true)
            {
                await db.AddressOwnerCustomerAssociations
                    .FullQuery(queryUpdateDefaultsCustomerAddress)
                    .Params(new { addressId = address.Id, customerId = address.OwnerCustomerId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultCustomerShippingAddress == true)
            {
                await db.AddressOwnerCustomerAssociations
                    .FullQuery(queryUpdateDefaultsCustomerShippingAddress)
                    .Params(new { addressId = address.Id, customerId = address.OwnerCustomerId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultCustomerBillingAddress == true)
            {
                await db.AddressOwnerCustomerAssociations
                    .FullQuery(queryUpdateDefaultsCustomerBillingAddress)
                    .Params(new { addressId = address.Id, customerId = address.OwnerCustomerId })
                    .ExecuteAsync();
            }

            var customerAssociation = await db.AddressOwnerCustomerAssociations
                .Query(" AddressId = @addressId and customerId = @customerId")
                .Params(new { addressId = address.Id, customerId = address.OwnerCustomerId })
                .FetchAsync<AddressCustomerAssociation>();
            if (customerAssociation?.CustomerId > 0)
            {
                if (customerAssociation.IsDefault != address.IsDefaultCustomerAddress
                    || customerAssociation.IsDefaultBilling != address.IsDefaultCustomerBillingAddress
                    || customerAssociation.IsDefaultShipping != address.IsDefaultCustomerShippingAddress
                   )
                {
                    if (success)
                    {
                        const string queryUpdateCustomerAssociation =
                            "Update AddressOwners_Customers  set IsDefault=@isDefault, IsDefaultShipping = @isDefaultShipping, isDefaultBilling = @isDefaultBilling where AddressId = @addressId and customerId = @customerId";
                        var retVal = await db.AddressOwnerCustomerAssociations
                            .FullQuery(queryUpdateCustomerAssociation)
                            .Params(new
                            {
                                addressId = address.Id,
                                customerId = address.OwnerCustomerId,
                                isDefault = address.IsDefaultCustomerAddress,
                                isDefaultShipping = address.IsDefaultCustomerShippingAddress,
                                isDefaultBilling = address.IsDefaultCustomerBillingAddress
                            })
                            .ExecuteAsync();
                        success = retVal > 0;
                    }
                }
            }
            else
            {
                if (success)
                {
                    var queryInsertAssociation = db.AddressOwnerCustomerAssociations
                        .Insert<AddressCustomerAssociation, AddressCustomerAssociation>(new AddressCustomerAssociation
                        {
                            AddressId = address.Id,
                            CustomerId = address.OwnerCustomerId,
                            IsDefault = address.IsDefaultCustomerAddress,
                            IsDefaultBilling = address.IsDefaultCustomerBillingAddress,
                            IsDefaultShipping = address.IsDefaultCustomerShippingAddress
                        });
                    var retVal = await queryInsertAssociation.ExecuteAsync();
                    success = retVal > 0;
                }
            }
        }

        // Same pattern again, for the account link, with its writes also gated by success.
        if (address.OwnerAccountId > 0)
        {
            if (address.IsDefaultAccountAddress == true)
            {
                await db.AddressOwnerAccountAssociations
                    .FullQuery(queryUpdateDefaultsAccountAddress)
                    .Params(new { addressId = address.Id, accountId = address.OwnerAccountId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultAccountShippingAddress == true)
            {
                await db.AddressOwnerAccountAssociations
                    .FullQuery(queryUpdateDefaultsAccountShippingAddress)
                    .Params(new { addressId = address.Id, accountId = address.OwnerAccountId })
                    .ExecuteAsync();
            }

            if (address.IsDefaultAccountBillingAddress == true)
            {
                await db.AddressOwnerAccountAssociations
                    .FullQuery(queryUpdateDefaultsAccountBillingAddress)
                    .Params(new { addressId = address.Id, accountId = address.OwnerAccountId })
                    .ExecuteAsync();
            }

            var accountAssociation = await db.AddressOwnerAccountAssociations
                .Query(" AddressId = @addressId and accountId = @accountId")
                .Params(new { addressId = address.Id, accountId = address.OwnerAccountId })
                .FetchAsync<AddressAccountAssociation>();
            if (accountAssociation?.AccountId > 0)
            {
                if (accountAssociation.IsDefault != address.IsDefaultAccountAddress
                    || accountAssociation.IsDefaultBilling != address.IsDefaultAccountBillingAddress
                    || accountAssociation.IsDefaultShipping != address.IsDefaultAccountShippingAddress)
                {
                    if (success)
                    {
                        const string queryUpdateAccountAssociation =
                            "Update AddressOwners_Accounts  set IsDefault=@isDefault, IsDefaultShipping = @isDefaultShipping, isDefaultBilling = @isDefaultBilling where AddressId = @addressId and accountId = @accountId";
                        var retVal = await db.AddressOwnerAccountAssociations
                            .FullQuery(queryUpdateAccountAssociation)
                            .Params(new
                            {
                                addressId = address.Id,
                                accountId = address.OwnerAccountId,
                                isDefault = address.IsDefaultAccountAddress,
                                isDefaultShipping = address.IsDefaultAccountShippingAddress,
                                isDefaultBilling = address.IsDefaultAccountBillingAddress
                            })
                            .ExecuteAsync();
                        success = retVal > 0;
                    }
                }
            }
            else
            {
                if (success)
                {
                    var queryInsertAssociation = db.AddressOwnerAccountAssociations
                        .Insert<AddressAccountAssociation, AddressAccountAssociation>(new AddressAccountAssociation
                        {
                            AddressId = address.Id,
                            AccountId = address.OwnerAccountId,
                            IsDefault = address.IsDefaultAccountAddress,
                            IsDefaultBilling = address.IsDefaultAccountBillingAddress,
                            IsDefaultShipping = address.IsDefaultAccountShippingAddress
                        });
                    var retVal = await queryInsertAssociation.ExecuteAsync();
                    success = retVal > 0;
                }
            }
        }

        // True only if every association insert or update that ran affected at least one row,
        // including when no write was needed.
        return success;
    }
    

    /// <summary>
    /// Returns null for an id of zero or less, or when no row has that id. A cached entry is used
    /// only if its Id equals the requested id. Otherwise the row is read from the database and its
    /// index entry is rewritten before returning; skipCache forces that path.
    /// </summary>
    public static async Task<Address> GetAddressAsync(long addressId, bool skipCache = false)
    {
        Address retVal = null;
        if (addressId <= 0)
        {
            return retVal;
        }

        if (skipCache == false)
        {
            retVal = await PlatformIndex.GetFromIndexAsync<Address>(addressId);
            if (retVal?.Id == addressId)
            {
                return retVal;
            }
        }

        await using var db = new DbCentre();
        retVal = await db.Addresses
            .Query(" Id = @addressId")
            .Params(new { addressId })
            .FetchAsync<Address>();
        if (retVal?.Id == addressId)
        {
            await retVal.IndexItAsync();
        }

        return retVal;
    }

    /// <summary>
    /// Returns null when the id, country or owner is missing, or when the update matches no row. In
    /// that case the transaction is left uncommitted. The postcode is upper-cased as on create.
    /// </summary>
    public static async Task<Address> UpdateAddressAsync(Address address)
    {
        //cannot save with out atleast an owner.
        if (!(address?.Id > 0)
            || address.CountryId <= 0
            || address.HasAtLeastOneOwner() != true)
        {
            return null;
        }

        address.ZipPostcode = address.ZipPostcode?.ToUpper();
        await using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var retVal = await db.Addresses
            .Update<Address, Address>(address, " Id = @Id")
            .ExecuteAsync();
        if (retVal <= 0)
        {
            return null;
        }
        // Unlike create, the association result is not checked here, so the commit below happens
        // even if an association write reported no affected rows.
        if (address.IsStaticAddress == false)
        {
            await UpdateDefaultAddressAssociationsAsync(address, db);
        }
        transaction.Commit();
        // Same cache refresh as create: the contact list in the background, the customer list
        // awaited, then the single address reloaded from the database.
        if (address.OwnerContactId > 0)
        {
            ThreadUtils.RunInBackgroundAndForget(RebuildContactAddressesCacheAsync(address.OwnerContactId));
        }

        if (address.OwnerCustomerId > 0)
        {
            await RebuildCustomerAddressesCacheAsync(address.OwnerCustomerId);
        }
        return await GetAddressAsync(address.Id,true);
    }

    /// <summary>
    /// Removes links between an address and its owners, and marks the address Deleted once no link
    /// of any kind remains. Passing no owner ids removes every link. Returns true only when at
    /// least one link row was deleted.
    /// </summary>
    public static async Task<bool> DeleteAddressAsync(long addressId,
        long deleteFromOwnerAccountId = 0,
        long deleteFromOwnerCustomerId = 0,
        long deleteFromOwnerContactId = 0)
    {
        var result = false;
        if(addressId<=0) return result;
        await using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();

        // Read before any change so the owners are known for the cache rebuild afterwards. This
        // read may come from the index.
        var deletingAddress = await GetAddressAsync(addressId);
        await db.Addresses.Query(" Id = @addressId").Params(new
        {
            addressId
        }).FetchAsync<Address,AddressCollection>();
        var totalDeletedAssociationRecords = 0;
        // With deleteFromOwnerCustomerId 7 and the other ids at zero, only the customer 7 link is
        // removed, and the account and contact links stay. The address is marked Deleted only if
        // those other links are already gone.
        var deleteFromAllOwners = deleteFromOwnerAccountId <= 0
                                  && deleteFromOwnerContactId <= 0
                                  && deleteFromOwnerCustomerId <= 0;
        if (deleteFromOwnerAccountId > 0)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerAccountAssociations.Delete(
                        "AccountId = @deleteFromOwnerAccountId and AddressId = @addressId")
                    .Params(new
                    {
                        deleteFromOwnerAccountId,
                        addressId
                    })
                    .ExecuteAsync();
        }
        else if (deleteFromAllOwners)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerAccountAssociations.Delete("AddressId = @addressId")
                    .Params(new
                    {
                        addressId
                    })
                    .ExecuteAsync();
        }

        if (deleteFromOwnerCustomerId > 0)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerCustomerAssociations.Delete(
                        "CustomerId = @deleteFromOwnerCustomerId and AddressId = @addressId")
                    .Params(new
                    {
                        deleteFromOwnerCustomerId,
                        addressId
                    })
                    .ExecuteAsync();
        }
        else if (deleteFromAllOwners)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerCustomerAssociations.Delete("AddressId = @addressId")
                    .Params(new
                    {
                        addressId
                    })
                    .ExecuteAsync();
        }

        if (deleteFromOwnerContactId > 0)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerContactAssociations.Delete(
                        "ContactId = @deleteFromOwnerContactId and AddressId = @addressId")
                    .Params(new
                    {
                        deleteFromOwnerContactId,
                        addressId
                    })
                    .ExecuteAsync();
        }
        else if (deleteFromAllOwners)
        {
            totalDeletedAssociationRecords +=
                await db.AddressOwnerContactAssociations.Delete("AddressId = @addressId")
                    .Params(new
                    {
                        addressId
                    })
                    .ExecuteAsync();
        }

        // Updates the Status column, with EntityStatus.Deleted passed as the status parameter. The
        // where clause matches only when none of the three association tables still holds a row
        // for this address, so partly linked addresses keep their status.
        await db.Addresses.Update(new Dictionary<string, string>
        {
            { "Status", "Status" }
        }, "Id = @addressId and not exists (select 1 from AddressOwners_Accounts where AddressId = @addressId)" +
           " and not exists (select 1 from AddressOwners_Customers where AddressId = @addressId)" +
           " and not exists (select 1 from AddressOwners_Contacts where AddressId = @addressId)",new
        {
            addressId,
            status = EntityStatus.Deleted
        }).ExecuteAsync();
        // nullif clears an owner column only when it equals the given id. For example,
        // OwnerCustomerId 42 with deleteFromOwnerCustomerId 42 becomes null, while
        // deleteFromOwnerCustomerId 0 leaves 42 unchanged. When all ids are zero, columns that are
        // already above zero are left as they are.
        await db.Addresses.FullQuery("Update Addresses set OwnerAccountId = nullif(OwnerAccountId, @deleteFromOwnerAccountId)," +
                                     " OwnerCustomerId = nullif(OwnerCustomerId, @deleteFromOwnerCustomerId)," +
                                     " OwnerContactId = nullif(OwnerContactId, @deleteFromOwnerContactId) where Id = @addressId")
            .Params(new { addressId, deleteFromOwnerAccountId, deleteFromOwnerCustomerId, deleteFromOwnerContactId })
            .ExecuteAsync();
        // Only a run that deleted at least one link is committed. Otherwise the method returns
        // false and the status and owner-column changes above are left uncommitted.
        if (totalDeletedAssociationRecords > 0)
        {
            transaction.Commit();
            if (deletingAddress?.Id > 0)
            {
                // Rewrites this address's index entry from the database so it shows the new status
                // and owner columns.
                await GetAddressAsync(addressId, true);
            }
            // Uses the owners read before the delete. After removing customer 7, for instance,
            // that customer's rebuild query no longer matches the address, because its
            // OwnerCustomerId was cleared above.
            if (deletingAddress?.OwnerContactId > 0)
            {
                ThreadUtils.RunInBackgroundAndForget(RebuildContactAddressesCacheAsync(deletingAddress.OwnerContactId));
            }

            if (deletingAddress?.OwnerCustomerId > 0)
            {
                await RebuildCustomerAddressesCacheAsync(deletingAddress.OwnerCustomerId);
            }
            return true;
        }
        return result;
    }
    
}

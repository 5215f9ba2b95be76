/*
 * Reads and writes customer records for an owner account in a SQL store through DbCentre, with an
 * Elasticsearch index serving as a read cache. BuildCustomerSearchQuery turns one CustomerQuery
 * into two matching forms: a NEST search descriptor, and a SQL where clause with its parameters.
 * GetCustomersAsync can then try the index first and fall back to SQL with the same filters,
 * paging and order. Writes run in a transaction, queue an IndexItem job for the affected customer,
 * and re-read it with skipCache, so callers see database state rather than an older index copy.
 * Customers loaded from SQL get their active groups filled in as id-name pairs, the shape the
 * index-side group filter searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nest;
using TorroZo.Common;
using TorroZo.Common.Customers;
using TorroZo.Common.Customers.Reports;
using TorroZo.Common.Workflows;
using TorroZo.Data.Customers.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Customers;

/// <summary>
/// All members are static and hold no state; each call opens its own DbCentre, and only create and
/// single-customer reads can also work through a connection the caller passes in.
/// </summary>
public class CustomerCommand
{
    /// <summary>
    /// Builds the index search and the SQL where clause side by side from the same filters, so
    /// either backend returns the same set of customers; every filter step below appends to both or
    /// to neither.
    /// </summary>
    private static TorroZoEntitySearchDbQuery<Common.Customers.Customer> BuildCustomerSearchQuery(
        Common.Customers.CustomerQuery filters)
    {
        // The SQL clause starts with the owner filter and later steps only append " and ..."
        // clauses, so owner scoping is always present. ParamInput carries every parameter up
        // front, even ones whose clause is never appended, and the To date is already shifted
        // forward one day to match the exclusive SQL bound below.
        var searchDbQueryObj = new TorroZoEntitySearchDbQuery<Common.Customers.Customer>()
        {
            Query = " OwnerAccountId=@OwnerAccountId",
            EsQueryDescriptor = new QueryContainerDescriptor<Common.Customers.Customer>(),
            EsQueryContainer = new QueryContainer(),
            EsQuerySorts = new List<ISort>(),
            ParamInput = new Dictionary<string, object?>
            {
                { "OwnerAccountId", filters.OwnerAccountId },
                { "NameKeywords", filters.NameKeywords },
                { "Status", filters.Status },
                { "CreatedOnUtcFrom", filters.CreatedOnUtcFrom },
                { "CreatedOnUtcTo", filters.CreatedOnUtcTo?.AddDays(1) },
            }
        }; 
        searchDbQueryObj.EsSearchDescriptor = new SearchDescriptor<Common.Customers.Customer>()
            .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(Common.Customers.Customer)));
        // Paging is applied to the index only when both values are usable; From is a zero-based
        // offset, e.g. PageIndex 2 with PageSize 20 skips 40 hits.
        if (filters.PageIndex >= 0 && filters.PageSize > 0)
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor.Size(filters.PageSize)
                .From(filters.PageIndex * filters.PageSize);
        // The owner term is the base condition, and each later &= ANDs another condition onto it.
        searchDbQueryObj.EsQueryContainer = searchDbQueryObj.EsQueryDescriptor
            .Term(p => p.OwnerAccountId, filters.OwnerAccountId);

        if (filters.Status != null)
        {
            // A Status of Undefined is treated like no status filter at all.
            if (filters.Status.GetValueOrDefault() != EntityStatus.Undefined)
            {
                searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                    .Term(p => p.Status, (int)filters.Status.Value);
                searchDbQueryObj.Query += " and Status = @Status";
            }
        }

        // A null or empty group list skips this filter. In the index, the ids are matched against
        // the Key of each CustomerGroups pair; in SQL, they are joined into a comma-separated IN
        // list over the category association table.
        if (filters.CustomerGroupIds?.Length > 0)
        {
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Terms(t => t.Field(
                f => f.CustomerGroups.Suffix("Key")).Terms(filters.CustomerGroupIds));
            searchDbQueryObj.Query +=
                " and id in (select entityId from EntityCategories_Customer where entityCategoryId in ("+ 
                    string.Join(",", filters.CustomerGroupIds) + "))";
        }

        // Unless the caller asks for them, customers of the SelfCustomer business type are left
        // out of the index query, and the SQL clause excludes a business type by its stored
        // numeric value.
        if (!filters.IncludeSystemGeneratedCustomers)
        {
            searchDbQueryObj.EsQueryContainer &= !searchDbQueryObj.EsQueryDescriptor
                .Term(cus => cus.BusinessType, (int)CustomerBusinessType.SelfCustomer);
            searchDbQueryObj.Query += " and businessType <> 98";
        }

        // The From bound is inclusive in both queries and is sent to the index formatted to the
        // second.
        if (filters.CreatedOnUtcFrom.IsValidSqlDateTime())
        {
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .DateRange(d => d.Field(cus => cus.CreatedOnUtc)
                    .GreaterThanOrEquals(DateMath.FromString($"{filters.CreatedOnUtcFrom:yyyy-MM-ddTHH:mm:ss}")));
            searchDbQueryObj.Query += " and CreatedOnUtc >= @CreatedOnUtcFrom";
        }

        // The To date is moved forward one day so the whole last day is covered, e.g. a To of
        // midnight on day D becomes midnight of D+1. SQL uses a strict less-than on that value,
        // while the index uses less-than-or-equal.
        if (filters.CreatedOnUtcTo.IsValidSqlDateTime())
        {
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor
                .DateRange(d => d.Field(cus => cus.CreatedOnUtc).LessThanOrEquals(
                    DateMath.FromString($"{filters.CreatedOnUtcTo.Value.AddDays(1):yyyy-MM-ddTHH:mm:ss}")));
            searchDbQueryObj.Query += " and CreatedOnUtc < @CreatedOnUtcTo";
        }

        // The keyword search is a contains match. The index query string checks name, primary
        // email and office phone keyword fields; the SQL clause checks more columns, so a match on
        // mobile number or tax number only shows up on the SQL path.
        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            searchDbQueryObj.EsQueryContainer &=
                searchDbQueryObj.EsQueryDescriptor.QueryString(q =>
                    q.Query(
                        $"name.keyword:*{filters.NameKeywords}* or primaryEmail.keyword:*{filters.NameKeywords}* or officePhone.keyword:*{filters.NameKeywords}*"
                    )
                );
            searchDbQueryObj.Query +=
                " and (name like '%'+@NameKeywords+'%' or primaryEmail like '%'+@NameKeywords+'%' or OfficePhone like '%'+@NameKeywords+'%' or AssociatedPrimaryContactMobileNumber like '%'+@NameKeywords+'%'  or PrimaryEmail like '%'+@NameKeywords+'%'  or BusinessTaxNumber like '%'+@NameKeywords+'%' )";
        }

        if (filters.Sort.IsNotNullOrEmpty())
        {
            // The sort key is lowercased and trimmed, so "Name_Ascending " selects the
            // name_ascending case. OrderBy drives SQL paging, and SortRequiredColumns names the
            // column that order depends on.
            switch (filters.Sort?.ToLower().Trim())
            {
                case "createdonutc_descending":
                    searchDbQueryObj.EsSearchDescriptor =
                        searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Descending(cus => cus.CreatedOnUtc));
                    searchDbQueryObj.OrderBy = "CreatedOnUtc desc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    break;
                case "createdonutc_ascending":
                    searchDbQueryObj.EsSearchDescriptor =
                        searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Ascending(cus => cus.CreatedOnUtc));

                    searchDbQueryObj.OrderBy = "CreatedOnUtc asc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    break;
                case "name_descending":
                    searchDbQueryObj.EsSearchDescriptor =
                        searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Descending(cus => cus.Name));
                    searchDbQueryObj.OrderBy = "Name desc";
                    searchDbQueryObj.SortRequiredColumns = "Name";
                    break;
                case "name_ascending":
                    searchDbQueryObj.EsSearchDescriptor =
                        searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Ascending(cus => cus.Name));
                    searchDbQueryObj.OrderBy = "Name asc";
                    searchDbQueryObj.SortRequiredColumns = "Name";
                    break;
                // An unrecognised sort value falls back to newest-created first.
                default:
                    searchDbQueryObj.EsSearchDescriptor =
                        searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Descending(cus => cus.CreatedOnUtc));
                    searchDbQueryObj.OrderBy = "CreatedOnUtc desc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    break;
            }
        }
        else
        {
            // With no sort requested, results come back in descending Id order.
            searchDbQueryObj.EsSearchDescriptor =
                searchDbQueryObj.EsSearchDescriptor.Sort(c => c.Descending(cus => cus.Id));
            searchDbQueryObj.OrderBy = "Id desc";
            searchDbQueryObj.SortRequiredColumns = "Id";
        }

        // The query is attached last so the descriptor carries every condition ANDed above.
        searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
            .Query(q => searchDbQueryObj.EsQueryContainer);
        return searchDbQueryObj;
    }

    /// <summary>
    /// Returns an empty collection when no owner account id above zero is given. Otherwise it tries
    /// the index and returns its documents as stored; on SkipCache or an invalid index response, it
    /// runs the SQL query instead.
    /// </summary>
    public static async Task<CustomerCollection> GetCustomersAsync(Common.Customers.CustomerQuery filters)
    {
        var result = new CustomerCollection();
        if (!(filters?.OwnerAccountId > 0)) return result;
        var searchQuery = BuildCustomerSearchQuery(filters);
        if (!filters.SkipCache)
        {
            var torrozoFetch = await OeCore.Instance.Elastic.SearchAsync<Customer>(searchQuery.EsSearchDescriptor);
            // Only a valid response is used; any other outcome drops through to the SQL path
            // rather than failing.
            if (torrozoFetch.IsValid)
            {
                result.TotalRecordsCount = torrozoFetch.Total;
                result.AddRange(torrozoFetch.Documents);
                return result;
            }
        }

        using var db = new DbCentre();
        // The SQL path pages with the same PageIndex and PageSize and the ORDER BY chosen by the
        // builder.
        result = await db.Customers.Query(searchQuery.Query).Params(searchQuery.ParamInput)
            .Paginated(filters.PageIndex, filters.PageSize, searchQuery.OrderBy).FetchAsync<Customer, CustomerCollection>();
        // Group pairs are filled only for SQL results; index documents are returned as they were
        // indexed.
        if (!filters.SkipFillCustomerDetails)
        {
            result = await FillCustomerDetailsAsync(result, db);
        }

        // Reaching here without SkipCache means the index read did not succeed, so every customer
        // just loaded is queued for indexing.
        if (!filters.SkipCache)
        {
            // index the items
            foreach (var customer in result)
            {
                OeCore.Instance.QueueJob<Customer>(JobQueueType.IndexItem, customer.Id);
            }
        }

        return result;
    }

    /// <summary>
    /// Soft-deletes a customer and then its contacts, users and addresses by setting their status
    /// to Deleted inside one transaction. The return value comes from re-reading the customer from
    /// SQL, not from the update counts.
    /// </summary>
    public static async Task<bool> DeleteCustomerAsync(long customerId)
    {
        if (customerId <= 0) return false;
        using var db = new DbCentre();
        using var
            transaction =
                await db.GetDbTransactionAsync(); // transaction can be of db, so call from db object.
        // The dictionary maps the status column to the status parameter; a customer row must
        // actually change for the later steps to run.
        var result = await db.Customers.Update(new Dictionary<string, string>()
        {
            { "status", "status" }
        }, "id = @CustomerId", new { CustomerId = customerId, status = EntityStatus.Deleted }).ExecuteAsync() > 0;
        // The related updates use >= 0, so a customer with no contacts, users or addresses still
        // counts as success.
        if (result)
        {
            // remote contacts
            result = (await db.Contacts.Update(new Dictionary<string, string>()
            {
                { "status", "status" }
            }, $" Id in (select Id from vw_Contacts where associatedCustomerId = @customerId)",
            new
            {
                customerId,
                status = EntityStatus.Deleted,
                associationType = EntityAssociationType.AssociatedPrimaryContactCustomer
            }).ExecuteAsync()) >= 0;
        }

        if (result)
        {
            // remote Users
            result = (await db.Users.Update(new Dictionary<string, string>()
            {
                { "status", "status" }
            }, $" Id in (select Id from vw_Users where associatedCustomerId = @customerId)",
            new
            {
                customerId,
                status = EntityStatus.Deleted
            }).ExecuteAsync()) >= 0;
        }

        // Addresses are matched both when owned by the customer directly and when owned by any
        // contact associated with the customer.
        if (result)
        {
            // remote Addresses
            result = (await db.Addresses.Update(new Dictionary<string, string>()
            {
                { "status", "status" }
            }, $"Id in (select Id from vw_Addresses where OwnerCustomerId = @CustomerId or OwnerContactId in " +
               $" (select Id from vw_Contacts where associatedCustomerId = @CustomerId))",
            new
            {
                customerId, status = EntityStatus.Deleted
            }).ExecuteAsync()) >= 0;
        }

        // The commit happens only when every step succeeded; otherwise the transaction is disposed
        // without committing.
        if (result)
        {
            transaction.Commit();
        }

        // Reindexing is queued whether or not the commit happened, so the index follows whatever
        // state the database ends up in.
        OeCore.Instance.QueueJob<Customer>(JobQueueType.IndexItem, customerId);
        var info = await GetCustomerAsync(customerId, skipCache: true);
        return info is { Status: EntityStatus.Deleted };
    }

    /// <summary>
    /// Inserts a customer and its group associations, then returns the stored customer. Returns
    /// null when the owner account id is not above zero, the name is empty, or the insert yields no
    /// id.
    /// </summary>
    public static async Task<Customer?> CreateCustomerAsync(Customer customer, long[]? customerGroupIds = null,
        DbCentre? existingDb = null)
    {
        if (!(customer?.OwnerAccountId > 0) || customer.Name.IsNotNullOrEmpty() == false)
            return null;
        customer.CreatedOnUtc = DateTime.UtcNow;
        // Status defaults to Active only when the caller left it Undefined.
        if (customer.Status == EntityStatus.Undefined) customer.Status = EntityStatus.Active;
        using var db = new DbCentre();
        using var
            transaction =
                await db.GetDbTransactionAsync(); // transaction can be of db, so call from db object.
        // With existingDb, all inserts go through the caller's connection and this method's
        // transaction is never committed, so the caller decides when the work is committed. The
        // insert result is used as the new customer id.
        var result = await (existingDb ?? db).Customers.Insert(customer, true).ExecuteInsertAsync();
        if (result <= 0) return null;
        // One association row is written per group id, and duplicate ids produce duplicate rows.
        if (customerGroupIds?.Length > 0)
        {
            foreach (var customerGroupId in customerGroupIds)
            {
                var insert = (existingDb ?? db).EntityCategoryCustomerInGroupAssociations
                    .Insert(new EntityCategoryCustomerInGroupAssociation()
                    {
                        EntityCategoryId = customerGroupId,
                        EntityId = result
                    }, false);
                await insert.ExecuteAsync();
            }
        }

        if (existingDb == null)
            transaction.Commit();
        //index the newly created customer
        OeCore.Instance.QueueJob<Customer>(JobQueueType.IndexItem, result);
        // The re-read uses existingDb with skipCache, so a caller's uncommitted insert is still
        // visible.
        return await GetCustomerAsync(result, existingDb, true);
    }

    /// <summary>
    /// Returns the indexed copy when its Id matches; otherwise it loads the customer from SQL,
    /// fills its groups, and refreshes the index unless skipCache is set.
    /// </summary>
    public static async Task<Customer?> GetCustomerAsync(long customerId, DbCentre? existingDb = null,
        bool skipCache = false)
    {
        if (customerId <= 0) return null;
        // skipCache bypasses the index read entirely, which writes rely on to return fresh
        // database state.
        var result = skipCache ? null : await PlatformIndex.GetFromIndexAsync<Customer>(customerId);
        if (result?.Id == customerId)
        {
            return result;
        }

        using var db = new DbCentre();
        result = await (existingDb ?? db).Customers
            .Query("Id=@CustomerId")
            .Params(new { CustomerId = customerId })
            .FetchAsync<Customer>();
        // Group lookup uses existingDb, which may be null even though the fetch above used the
        // local connection.
        result = await FillCustomerDetailsAsync(result, existingDb);

        if (!skipCache && result?.Id > 0)
        {
            // In production the index refresh is queued; elsewhere the customer is indexed inline
            // before returning.
            if (OeCore.Instance.IsInProduction)
                OeCore.Instance.QueueJob<Customer>(JobQueueType.IndexItem, customerId);
            else
                await PlatformIndex.IndexItAsync(result);
        }

        return result;
    }

    /// <summary>
    /// Updates the whole customer row by Id. Returns null when the id, owner account or name is
    /// missing, or when no row was changed.
    /// </summary>
    public static async Task<Customer?> UpdateCustomerAsync(Customer? customer)
    {
        if (!(customer?.Id > 0) || !(customer?.OwnerAccountId > 0) || customer.Name.IsNotNullOrEmpty() == false)
            return null;

        using var db = new DbCentre();
        using var
            transaction =
                await db.GetDbTransactionAsync(); // transaction can be of db, so call from db object.
        var result = await db.Customers.Update(customer, "Id = @Id").ExecuteAsync();
        if (result <= 0) return null;
        transaction.Commit();
        OeCore.Instance.QueueJob<Customer>(JobQueueType.IndexItem, customer.Id);
        // The reindex is only queued, so the fresh copy is read from SQL with skipCache.
        return await GetCustomerAsync(customer.Id, skipCache:true);
    }

    /// <summary>
    /// Counts customers of the account with status 10, overall and within an optional creation-date
    /// window.
    /// </summary>
    public static async Task<CustomerSummaryReport?> GetCustomerSummaryReportAsync(long accountId,
        DateTime? dateFrom = null, DateTime? dateTo = null)
    {
        if (accountId <= 0) return null;
        using var db = new DbCentre();
        // ISNULL makes a null bound compare the column with itself, so a missing dateFrom or
        // dateTo leaves that side of the window open.
        return new CustomerSummaryReport()
        {
            TotalCustomers = await db.Customers
                .FullQuery("select count(id) from customers where ownerAccountId = @accountId and status = 10")
                .Params(new { accountId = accountId }).ExecuteScalarAsync<int>(),
            TotalCustomersInPeriod = await db.Customers
                .FullQuery(
                    " select count(id) from customers where ownerAccountId = @accountId and status = 10 and createdOnUtc >= ISNULL(@dateFrom, createdOnUtc) and createdOnUtc <= ISNULL(@dateTo, createdOnUtc)")
                .Params(new { accountId = accountId, dateFrom = dateFrom, dateTo = dateTo })
                .ExecuteScalarAsync<int>()
        };
    }

    /// <summary>
    /// Fills groups for each customer in place, one lookup per customer; null or empty collections
    /// are returned unchanged.
    /// </summary>
    private static async Task<CustomerCollection?> FillCustomerDetailsAsync(CustomerCollection? customers,
        DbCentre? existingDb = null)
    {
        if (!(customers?.Count > 0)) return customers;
        foreach (var customer in customers)
        {
            await FillCustomerDetailsAsync(customer, existingDb);
        }

        return customers;
    }

    /// <summary>
    /// Replaces the customer's group list with its active groups as (Id, Name) pairs; customers
    /// without a positive Id are returned untouched.
    /// </summary>
    private static async Task<Customer?> FillCustomerDetailsAsync(Customer? customer, DbCentre? existingDb = null)
    {
        if (!(customer?.Id > 0))
            return customer;
        var groups = await CustomerGroupCommand.GetCustomerGroupsByCustomerIdAsync(customer.Id,
            EntityStatus.Active, existingDb);
        // The list is reset before the lookup result is checked, so a customer with no active
        // groups ends with an empty list, not stale entries.
        customer.CustomerGroups = new List<KeyValuePair<long, string>>();
        if (!(groups?.Count > 0)) return customer;
        foreach (var group in groups)
        {
            customer.CustomerGroups.Add(new KeyValuePair<long, string>(group.Id, group.Name));
        }

        return customer;
    }
}

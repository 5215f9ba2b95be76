/*
 * Stores and reads sales leads through DbCentre: create, fetch by id, update, mark as deleted,
 * filtered paged search, photo link, and conversion of a lead into a customer with a contact. Each
 * public method opens its own DbCentre, and each write opens a transaction that is committed only
 * when the affected-row count or new id shows success. Otherwise the method returns without
 * committing. Create and update re-read the row through GetLeadAsync after committing, so callers
 * get the stored state rather than the object they passed in. Deletes set the status column rather
 * than removing rows, and GetLeadsAsync relies on IsSortExpression to accept a caller-supplied
 * sort.
 */
using TorroZo.Common;
using TorroZo.Common.Customers;
using TorroZo.Common.Marketing;
using TorroZo.Common.Users;
using System;
using System.Linq;
using System.Threading.Tasks;

using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Marketing;

public static class LeadCommand
{
    /// <summary>
    /// Throws TorroZoDbException for a null model, an empty name, or an opportunity amount without
    /// a currency id.
    /// </summary>
    static void Validate(Lead? model, DbCentre db)
    {
        if (model is null)
        {
            throw new TorroZoDbException("The model is null");
        }

        if (string.IsNullOrEmpty(model.Name))
        {
            throw new TorroZoDbException("Lead name is required.");
        }

        // An amount of 500 with currency 0 throws, while an amount of 0 skips the currency check
        // entirely.
        if (model.OpportunityAmount > 0 && model.OpportunityCurrencyId == 0)
        {
            throw new TorroZoDbException("OpportunityCurrency is not allowed empty");
        }
    }

    public static async Task<Lead?> CreateNewLeadAsync(Lead model){
        using var db = new DbCentre();
        // The transaction is opened before Validate, so a validation exception leaves the method
        // with the transaction disposed and never committed.
        using var trans = await db.GetDbTransactionAsync();
        Validate(model, db);
        model.Status = EntityStatus.Activated;
        // A timestamp supplied by the caller is kept when it passes the SQL date check; one that
        // fails is replaced with the current UTC time.
        if (DateTimeUtils.IsValidSqlDateTime(model.CreatedOnUtc) == false)
        {
            model.CreatedOnUtc = DateTime.UtcNow;
        }

        if (DateTimeUtils.IsValidSqlDateTime(model.UpdatedOnUtc) == false)
        {
            model.UpdatedOnUtc = DateTime.UtcNow;
        }
        // ExecuteInsertAsync yields the new row id, and only a positive id leads to a commit.
        var id = await db.Leads.Insert(model).ExecuteInsertAsync();
        if (id > 0)
        {
            trans!.Commit();
            model.Id = id;
            // The returned lead comes from a fresh read on a new DbCentre, while the caller's
            // model also gets its Id set.
            return await GetLeadAsync(id);
        }
        return null;
    }

    public static async Task<Lead?> GetLeadAsync(long leadId){
        // Zero and negative ids return null without opening a connection.
        if (leadId > 0 == false)
        {
            return null;
        }

        using var db = new DbCentre();
        return await db.Leads!.Query("Id = @leadId").Params(new { leadId }).FetchAsync<Lead>();
    }

    public static async Task<Lead?> UpdateLeadAsync(Lead? lead){
        // Unlike create, these missing fields make update return null instead of throwing, but
        // Validate below can still throw for the currency rule.
        if(lead is null || lead.Id <= 0 || lead.OwnerAccountId <= 0 || string.IsNullOrEmpty(lead.Name))
        {
            return null;
        }

        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        Validate(lead, db);
        lead.UpdatedOnUtc = DateTime.UtcNow;
        // The stored row is read first so that flag changes can be detected and the existing
        // status can be reused.
        var oldLead = await db.Leads.Query("Id=@Id").Params(new { Id = lead.Id }).FetchAsync<Lead>();
        if (oldLead is null)
        {
            throw new Exception( "The lead id is invalid.");
        }

        // The time is stamped whenever the flag flips in either direction, so clearing it also
        // records a time; when the flag is unchanged, whatever time the caller's object holds is
        // written.
        if (oldLead.DoNotCallRequestedByRecipient != lead.DoNotCallRequestedByRecipient)
        {
            lead.DoNotCallRequestedByRecipientOnUtc = DateTime.UtcNow;
        }

        if (oldLead.DoNotEmailRequestedByRecipient != lead.DoNotEmailRequestedByRecipient)
        {
            lead.DoNotEmailRequestedByRecipientOnUtc = DateTime.UtcNow;
        }

        // Unknown means the caller left status unset: an incoming Unknown against a stored
        // Activated writes Activated back.
        if (lead.Status == EntityStatus.Unknown)
        {
            lead.Status = oldLead.Status;
        }

        // All of the lead's fields are written to the row matching its Id, and a commit happens
        // only if at least one row changed.
        var saveResult = await db.Leads.Update(lead, "Id = @Id").ExecuteAsync();
        if (saveResult > 0)
        {
            trans!.Commit();
            return await GetLeadAsync(lead.Id);
        }
        return null;
    }

    public static async Task<bool> DeleteLeadAsync(long leadId){
        if(leadId <= 0){
            return false;
        }

        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        // The row is marked with the Deleted status rather than removed, and success requires
        // exactly one affected row.
        var saveResult = await db.Leads.FullQuery("update Leads set status = @status where Id = @leadId")
                                 .Params(new { status = EntityStatus.Deleted, leadId }).ExecuteAsync();
        if (saveResult == 1)
        {
            trans!.Commit();
            return true;
        }

        return false;
    }

    /// <summary>
    /// An empty array returns 0 without touching the database, and a null array throws at the
    /// Length check.
    /// </summary>
    public static async Task<int> DeleteLeadsAsync(long ownerAccountId, long[] ids){
        if(ids.Length== 0){
            return 0;
        }

        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        
        var sql = "update Leads set status = @status where OwnerAccountId=@OAI and Id in (";
        // The long ids are joined into the IN list, so {3,7} becomes "Id in (3,7)".
        sql += string.Join(',', ids);
        sql += ")";
        // Ids belonging to another owner are not updated; if 2 of 3 ids match, 2 is returned and
        // the change is committed.
        var saveResult = await db.Leads.FullQuery(sql)
                                 .Params(new
                                 {
                                     OAI = ownerAccountId,
                                     status = EntityStatus.Deleted
                                 }).ExecuteAsync();
        if (saveResult > 0)
        {
            trans!.Commit();
            return saveResult;
        }

        return 0;
    }

    public static async Task<LeadCollection?> GetLeadsAsync(LeadQuery sea){
        using var db = new DbCentre();
            
        // Every search is limited to the owner and excludes status 20; each optional criterion
        // below appends an AND clause only when it is set.
        var sql = " OwnerAccountId = @OwnerAccountId";
        sql += " and Status <> 20";
        if (sea.NameKeywords.IsNotNullOrEmpty())
        {
            sql += " and (Name like '%'+@NameKeywords+'%' or FirstName like '%'+@NameKeywords+'%'  " +
                   "or LastName like '%'+@NameKeywords+'%')";
        }

        if (DateTimeUtils.IsValidSqlDateTime(sea.CreatedOnUtcFrom))
        {
            sql += " and createdOnUtc >= @CreatedOnUtcFrom";
        }

        if (DateTimeUtils.IsValidSqlDateTime(sea.CreatedOnUtcTo))
        {
            sql += " and createdOnUtc <= @CreatedOnUtcTo";
        }

        if (sea.LeadSourceId > 0)
        {
            sql += " and LeadSourceId=@LeadSourceId";
        }

        if (sea.AssignedToUserId > 0)
        {
            sql += " and AssignedToUserId = @AssignedToUserId";
        }

        if (DateTimeUtils.IsValidSqlDateTime(sea.BirthDateFrom))
        {
            sql += " and birthDate >= @birthDateFrom";
        }

        if (DateTimeUtils.IsValidSqlDateTime(sea.BirthDateTo))
        {
            sql += " and birthDate <= @birthDateTo";
        }

        // DoNotCall acts as three states: true matches leads with either flag set, false requires
        // both flags clear, and null adds no condition. A lead with doNotCall false but requested
        // true matches only the true filter.
        if (sea.DoNotCall == true)
        {
            sql += " and (doNotCall = @DoNotCall or doNotCallRequestedByRecipient = @DoNotCall)";
        }
        else if (sea.DoNotCall == false)
        {
            sql += " and (doNotCall = @DoNotCall and doNotCallRequestedByRecipient = @DoNotCall)";
        }

        if (sea.DoNotEmail == true)
        {
            sql += " and (doNotEmail = @DoNotEmail or doNotEmailRequestedByRecipient = @DoNotEmail)";
        }
        else if (sea.DoNotEmail == false)
        {
            sql += " and (doNotEmail = @DoNotEmail and doNotEmailRequestedByRecipient = @DoNotEmail)";
        }

        if (sea.Email.IsNotNullOrEmpty())
        {
            // The wildcards wrap the bound parameter, so "ab" matches an email containing "xabz".
            sql += " and email like '%'+@Email+'%' ";
        }

        if (sea.PhoneNumber.IsNotNullOrEmpty())
        {
            sql += " and (HomePhoneNumber like '%'+@PhoneNumber+'%' or  WorkPhoneNumber like '%'+@PhoneNumber+'%' " +
                   "or  MobilePhoneNumber like '%'+@PhoneNumber+'%')";
        }

        if (sea.CampaignId > 0)
        {
            sql += " and campaignId = @CampaignId";
        }

        // All search values are bound every time, including ones whose clause was not appended.
        var query = db.Leads.Query(sql).Params(new
                                            {
                                                sea.OwnerAccountId,
                                                sea.AssignedToUserId,
                                                sea.NameKeywords,
                                                sea.CreatedOnUtcFrom,
                                                sea.CreatedOnUtcTo,
                                                sea.BirthDateFrom,
                                                sea.BirthDateTo,
                                                sea.DoNotCall,
                                                sea.DoNotEmail,
                                                sea.Email,
                                                sea.PhoneNumber,
                                                sea.CampaignId,
                                                sea.LeadSourceId
                                            });
        // An invalid or missing sort falls back to newest id first, and sea.Sort is overwritten so
        // the caller sees the sort actually used.
        if (sea.Sort.IsNullOrEmpty() || !IsSortExpression(sea.Sort!))
        {
            sea.Sort = "Id desc";
        }
        return await query.Paginated(sea.PageIndex, sea.PageSize, sea.Sort).FetchAsync<Lead, LeadCollection>();
    }

    /// <summary>
    /// Accepts comma-separated terms, each made of a column token of letters, digits, underscores,
    /// dots and brackets, optionally followed by asc or desc. "Name asc, Id" passes, "Name asc
    /// desc" fails with three parts, "Name;" fails on the character check, and "Id," fails because
    /// the empty trailing term has zero parts.
    /// </summary>
    private static bool IsSortExpression(string sort)
    {
        foreach (var term in sort.Split(','))
        {
            // A null separator array splits on whitespace, and empty entries from repeated spaces
            // are dropped.
            var parts = term.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length is 0 or > 2)
            {
                return false;
            }

            if (!parts[0].All(c => char.IsLetterOrDigit(c) || c is '_' or '.' or '[' or ']'))
            {
                return false;
            }

            if (parts.Length == 2
                && !parts[1].Equals("asc", StringComparison.OrdinalIgnoreCase)
                && !parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static async Task<bool> UpdateLeadPhotoAsync(long leadId, long fid){
        // A file id of 0 is accepted, and only negative values are rejected.
        if (leadId <= 0 || fid < 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        var result = await db.Leads.FullQuery("update Leads set PhotoFileItemId = @fid where Id = @leadId")
                             .Params(new { fid, leadId }).ExecuteAsync();
        if (result == 1)
        {
            trans!.Commit();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Inserts the customer, then a contact pointing at it, then their association row, then the
    /// two lead-conversion link rows. The commit happens only after the last insert affects a row,
    /// and any zero result returns false without committing. The lead row itself is not changed
    /// here.
    /// </summary>
    public static async Task<bool> ConvertCustomer(long leadId, long userId, Customer? customer, Contact? contact){
        if(leadId <= 0){
            return false;
        }

        if(customer is null || contact is null)
        {
            return false;
        }

        if(customer.Name.IsNullOrEmpty())
        {
            return false;
        }

        customer.CreatedOnUtc = DateTime.UtcNow;
        customer.Status = EntityStatus.Activated;
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        var customerId = await db.Customers.Insert(customer).ExecuteInsertAsync();
        if (customerId > 0)
        {
            contact.AssociatedCustomerId = customerId;
            contact.CreatedOnUtc = DateTime.UtcNow;
            contact.Status = EntityStatus.Activated;
            var contactId = await db.Contacts.Insert(contact).ExecuteInsertAsync();
            if(contactId > 0){
                // The association copies the contact's primary-contact flag and always uses the
                // Other association type.
                var saveResult = await db.ContactCustomerAssociations.Insert(new ContactCustomerAssociation{ContactId = contactId, CreatedOnUtc = DateTime.UtcNow, CustomerId = customerId, EntityAssociationType = EntityAssociationType.Other, IsPrimaryContact = contact.IsCustomerPrimaryContact}).ExecuteAsync();
                if (saveResult == 0)
                {
                    return false;
                }

                // Both link rows record the converting user and the lead id, tying the new
                // customer and contact back to the lead.
                var sql = db.Leads.FullQuery("insert into Leads_ConvertedCustomers (LeadId,CustomerId,CreatedOnUtc,ConvertedByUserId) values (@LeadId,@CustomerId,@CreatedOnUtc,@ConvertedByUserId)")
                                  .Params(new {LeadId = leadId, CustomerId = customerId, ConvertedByUserId = userId, CreatedOnUtc = DateTime.UtcNow});
                saveResult = await sql.ExecuteAsync();
                if (saveResult == 0)
                {
                    return false;
                }

                sql = db.Leads.FullQuery("insert into Leads_ConvertedContacts (LeadId,ContactId,CreatedOnUtc,ConvertedByUserId) values (@LeadId,@ContactId,@CreatedOnUtc,@ConvertedByUserId)")
                        .Params(new { LeadId = leadId, ContactId = contactId, ConvertedByUserId = userId, CreatedOnUtc = DateTime.UtcNow});
                saveResult = await sql.ExecuteAsync();
                if (saveResult > 0)
                {
                    trans!.Commit();
                    return true;
                }
            }
        }
        return false;
    }
}

/*
 * Reads and writes contact rows and their links to users, accounts and customers through DbCentre,
 * and keeps a copy of each contact in the platform index. GetContactsAsync builds a filtered,
 * paged query. CreateContactAsync inserts a contact and its association rows inside one
 * transaction. UpdateContactAsync and DeleteContactAsync change the row and then reload it with
 * the cache skipped, so GetContactAsync re-indexes the fresh copy.
 * MarkAsPrimaryCustomerContactAsync moves the primary flag among a customer's contacts and queues
 * a customer refresh job.
 */
using System.Data;
using TorroZo.Common;
using TorroZo.Common.Customers;
using TorroZo.Common.Users;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;
using TorroZo.Restme.Utils;


namespace TorroZo.Data.Users;

/// <summary>
/// Static helpers only; each call opens its own DbCentre, and only some accept one from the caller.
/// </summary>
public class ContactCommand
{
	/// <summary>
	/// Each id filter applies only when greater than zero, and each text filter only when
	/// non-empty, so default arguments leave just the status filter; skipCache is not read here.
	/// </summary>
	public static async Task<ContactCollection> GetContactsAsync(int pageIndex, int pageSize,
		long ownerAccountId = 0, long associatedAccountId = 0,
		long assignedToUserId = 0, long assignedToUserContactId = 0,
		long associatedCustomerId = 0, long associatedLeadId = 0,
		long associatedOpportunityId = 0,
		string? primaryEmail = null, string? searchKeywords = null,
		string? sort = null, EntityStatus[] statuses = default,
		bool skipCache = false)
	{
		using var db = new DbCentre();
		// A null statuses array falls back to Active only.
		statuses ??= new[] { EntityStatus.Active };
		// Status values are cast to int and joined into the SQL text itself, e.g. two statuses
		// become "Status in (a,b)" with their enum numbers; the other filters go through named
		// parameters.
		var whereClause = $" Status in ({string.Join(",", statuses.Select(s=>(int)s))})";
		if (ownerAccountId > 0)
			whereClause += " and OwnerAccountId = @OwnerAccountId";
		if (associatedAccountId > 0)
			whereClause += " and AssociatedAccountId = @AssociatedAccountId";
		if (assignedToUserId > 0)
			whereClause += " and AssignedToUserId = @AssignedToUserId";
		if (assignedToUserContactId > 0)
			whereClause += " and AssignedToUserContactId = @AssignedToUserContactId";
		if (associatedCustomerId > 0)
			whereClause += " and AssociatedCustomerId  = @AssociatedCustomerId";
		if (associatedLeadId > 0)
			whereClause += "";
		if (associatedOpportunityId > 0)
			whereClause += "";
		if (primaryEmail.IsNotNullOrEmpty())
			whereClause += " and primaryEmail like '%'+@PrimaryEmail+'%'";
		// Keywords are matched as a substring across email, both names, customer name and all
		// three phone columns, ORed together and ANDed with the other filters.
		if (searchKeywords.IsNotNullOrEmpty())
			whereClause +=
				" and (primaryEmail like '%'+@searchKeywords+'%' or firstName like '%'+@searchKeywords+'%' or lastName like '%'+@searchKeywords+'%' or associatedCustomerName like '%'+@searchKeywords+'%' or homePhoneNumber like '%'+@searchKeywords+'%' or workPhoneNumber like '%'+@searchKeywords+'%' or mobilePhoneNumber like '%'+@searchKeywords+'%')";
		var sortBy = "Id desc";
		// Only four sort keys are accepted, compared in lower case, e.g. "LastName_DESC" lowers to
		// "lastname_desc" and sorts by "lastName desc"; any other text falls back to newest id
		// first, so caller text never reaches the ORDER BY.
		if (sort.IsNotNullOrEmpty())
			sortBy = sort?.ToLower() switch
			{
				"firstname_asc" => "firstName asc",
				"firstname_desc" => "firstName desc",
				"lastname_asc" => "lastName asc",
				"lastname_desc" => "lastName desc",
				_ => "Id desc"
			};
		// All ids go into the parameter object even when zero; the query uses only those named in
		// the where clause.
		return await db.Contacts.Query<Contact>(whereClause)
			.Paginated(pageIndex, pageSize, sortBy)
			.Params(new
			{
				OwnerAccountId = ownerAccountId, AssociatedAccountId = associatedAccountId,
				AssignedToUserId = assignedToUserId, AssignedToUserContactId = assignedToUserContactId,
				AssociatedCustomerId = associatedCustomerId, AssociatedLeadId = associatedLeadId,
				AssociatedOpportunityId = associatedOpportunityId, PrimaryEmail = primaryEmail,
				SearchKeyWords = searchKeywords
			}).FetchAsync<Contact, ContactCollection>();
	}


	public static async Task<Contact?> CreateContactAsync(Contact contact, DbCentre? existingDb = null)
	{
		// A null contact, or one without a positive OwnerAccountId, is rejected before any
		// database work.
		if (!(contact?.OwnerAccountId > 0)) return null;
		// New contacts always start Active whatever status the caller set, and get the current UTC
		// time when CreatedOnUtc is not a valid SQL date.
		contact.Status = EntityStatus.Active;
		if (!contact.CreatedOnUtc.IsValidSqlDateTime())
			contact.CreatedOnUtc = DateTime.UtcNow;

		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		// When existingDb is passed, every insert runs on it and the local transaction is never
		// committed, so committing is left to the caller.
		var newId = await (existingDb ?? db).Contacts.Insert(contact).ExecuteInsertAsync();
		if (newId <= 0) return null;
		var success = true;
		// Each association insert runs only while the earlier steps succeeded; a zero row count
		// turns success false and skips the rest.
		if (contact.AssignedToUserId > 0)
		{
			success = await (existingDb ?? db).ContactUserAssociations.Insert(new ContactUserAssociation
			{
				ContactId = newId,
				CreatedOnUtc = DateTime.UtcNow,
				UserId = contact.AssignedToUserId,
				EntityAssociationType = EntityAssociationType.CustomerContact,
			}).ExecuteAsync() > 0;
		}

		// OwnerAccountId was already checked positive at the top, so this link is written whenever
		// the user link step succeeded.
		if (contact.OwnerAccountId > 0 
		    && success)
		{
			success = await (existingDb ?? db).ContactAccountAssociations.Insert(new ContactAccountAssociation
			{
				ContactId = newId,
				AccountId = contact.OwnerAccountId,
				CreatedOnUtc = DateTime.UtcNow,
				EntityAssociationType = EntityAssociationType.AccountContact,
			}).ExecuteAsync() > 0;
		}

		if (contact.AssociatedCustomerId > 0
		    && success)
		{
			// IsCustomerPrimaryContact is copied as given; other contacts of the customer are not
			// cleared here, unlike in MarkAsPrimaryCustomerContactAsync.
			success = await (existingDb ?? db).ContactCustomerAssociations.Insert(new ContactCustomerAssociation
			{
				ContactId = newId,
				CreatedOnUtc = DateTime.UtcNow,
				CustomerId = contact.AssociatedCustomerId,
				EntityAssociationType = EntityAssociationType.CustomerContact,
				IsPrimaryContact = contact.IsCustomerPrimaryContact
			}).ExecuteAsync() > 0;
		}

		if (!success) return null;
		if (existingDb == null)
			transaction.Commit();
		// Reads back with skipCache, so the stored row rather than an index entry is returned and
		// then indexed.
		return await GetContactAsync(newId, existingDb, true);
	}

	/// <summary>
	/// Uses the platform index unless skipCache is set, accepting the cached copy only when its Id
	/// matches; otherwise it queries by id and indexes the result.
	/// </summary>
	public static async Task<Contact?> GetContactAsync(long contactId, DbCentre? existingDb = null,
		bool skipCache = false)
	{
		if (contactId <= 0) return null;
		//check cache first
		if (!skipCache)
		{
			var cachedContact = await PlatformIndex.GetFromIndexAsync<Contact>(contactId);
			if (cachedContact?.Id == contactId)
				return cachedContact;
		}

		using var db = new DbCentre();
		var contact =
			await (existingDb ?? db).Contacts.Query("Id = @ContactId").Params(new { ContactId = contactId })
				.FetchAsync<Contact>();

		// Only a row whose id matches is indexed, so a missing contact leaves the index alone and
		// returns null.
		if (contact?.Id == contactId)
			await contact.IndexItAsync();

		return contact;
	}

	public static async Task<Contact?> UpdateContactAsync(Contact contact, bool updateTimeStamp = true)
	{
		if (!(contact?.Id > 0) || contact.OwnerAccountId <= 0) return null;
		if (updateTimeStamp) contact.LastUpdatedOnUtc = DateTime.UtcNow;
		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		// CreatedOnUtc is excluded from the update, so the original creation time is kept.
		var howMany =
			await db.Contacts.Update(contact, "Id = @Id", excludedColumns: new[] { "CreatedOnUtc" }).ExecuteAsync();
		if (howMany <= 0) return null;
		transaction.Commit();
		// A status of Deleted also starts DeleteContactAsync in the background, which marks linked
		// users deleted too; its outcome is not awaited.
		if (contact.Status == EntityStatus.Deleted)
			DeleteContactAsync(contact.Id).RunInBackgroundAndForget();
		return await GetContactAsync(contact.Id, skipCache: true);
	}

	/// <summary>
	/// marks a contact as primary contact of a customer, will also mark other contacts as not primary
	/// </summary>
	/// <param name="customerId"></param>
	/// <param name="contactId"></param>
	/// <returns></returns>
	public static async Task<bool> MarkAsPrimaryCustomerContactAsync(long customerId, long contactId)
	{
		// Non-positive ids skip everything and return false.
		if (customerId > 0 && contactId > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			// Loads all customer-contact links for the customer once; both the old primary and the
			// target are looked up in this list.
			var customerContactAssociations = await db.ContactCustomerAssociations
				.Query("customerId = @customerId and entityAssociationType=@EntityAssociationType")
				.Params(new { customerId, EntityAssociationType = EntityAssociationType.CustomerContact })
				.FetchAsync<ContactCustomerAssociation, ContactCustomerAssociationCollection>();
			// Picks the first link other than the target that is currently primary; if there are
			// several, only that one is cleared.
			var existingPrimaryContactAssociation = customerContactAssociations?.FirstOrDefault(item =>
				item.IsPrimaryContact && item.ContactId != contactId);

			var success = true;
			if (existingPrimaryContactAssociation?.Id > 0)
			{
				existingPrimaryContactAssociation.IsPrimaryContact = false;
				success = await db.ContactCustomerAssociations.FullQuery(
						"update Contacts_Customers set isPrimaryContact = 0 where contactId = @contactId and customerId = @customerId and entityAssociationType = @entityAssociationType")
					.AddParams(new
					{
						contactId = existingPrimaryContactAssociation.ContactId, customerId,
						entityAssociationType = EntityAssociationType.CustomerContact
					}).ExecuteAsync() > 0;
			}

			if (success)
			{
				var association =
					customerContactAssociations?.FirstOrDefault(item => item.ContactId == contactId);
				// If the contact has no link to this customer, nothing is set primary, false is
				// returned and the clearing of the old primary is never committed.
				if (association?.ContactId > 0)
				{
					association.IsPrimaryContact = true;
					success = await db.ContactCustomerAssociations.FullQuery(
							"update Contacts_Customers set isPrimaryContact = 1 where contactId = @contactId and customerId = @customerId and entityAssociationType = @entityAssociationType")
						.Params(new
						{
							contactId = contactId, customerId,
							entityAssociationType = EntityAssociationType.CustomerContact
						}).ExecuteAsync() > 0;
					if (success)
					{
						OeCore.Instance.QueueJob<Customer>(JobQueueType.PopulateCustomerNameAndAddress, customerId);
						// Only this fully successful path commits and returns true; every other
						// path falls through to false.
						trans.Commit();
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Soft delete: the contact row stays and only its Status becomes Deleted.
	/// </summary>
	public static async Task<bool> DeleteContactAsync(long contactId)
	{
		if (contactId <= 0) return false;
		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		// The dictionary maps the Contact.Status property to the Status column, so no other field
		// is written.
		var howMany = await db.Contacts
			.Update(new Dictionary<string, string> { { nameof(Contact.Status), "Status" } }, "Id = @Id",
				new { Id = contactId, Status = EntityStatus.Deleted }).ExecuteAsync();
		// When no row matches, false is returned before any user is touched.
		if (howMany <= 0) return false;
		//change user status also
		(await db.Users.Query(
			"Id in (select UserId from Contacts_Users where ContactId = @Id) and status in (10,30)")
			.Params(new { Id = contactId }).FetchAsync<TorroZoUser, TorroZoUserCollection>())?.ForEach(user =>
		{
			// Users linked through Contacts_Users whose status is 10 or 30 are each marked Deleted
			// and saved in the background, outside this transaction and without waiting.
			user.Status = EntityStatus.Deleted;
			TorroZoUserCommand.UpdateUserAsync(user).RunInBackgroundAndForget();
		});

		transaction.Commit();
		// Reloads with skipCache so the index entry picks up the Deleted status; the result itself
		// is discarded.
		await GetContactAsync(contactId, skipCache: true);
		return true;
	}
}

/*
 * Creates, reads, updates, soft-deletes and searches business events through DbCentre, opening a
 * new DbCentre on each call. Create and update first pass through Validate. Every write runs
 * inside a transaction from GetDbTransactionAsync and commits only after all its steps succeed.
 * Create and update then read the row back with GetBusinessEventAsync, so callers receive the
 * stored state. Deletes only set the status column, and the search builds a WHERE clause from a
 * BusinessEventQuery limited to one owner account.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Directory;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.BusinessEvents;

public class BusinessEventCommand
{
    /// <summary>
    /// Throws TorroZoException on a null model or an empty name. Only the Event type must have both
    /// StartOnUtc and EndOnUtc pass IsValidSqlDateTime, so tasks skip the date check.
    /// </summary>
    private static void Validate(BusinessEvent model, DbCentre db)
    {
        if (model == null) { throw new TorroZoException("The model is null"); }
        if (string.IsNullOrEmpty(model.Name))
        {
            throw new TorroZoException("BusinessEvent name is required.");
        }
        if (model.EventType == BusinessEventType.Event)
        {
            if (!DateTimeUtils.IsValidSqlDateTime(model.StartOnUtc)
                || !DateTimeUtils.IsValidSqlDateTime(model.EndOnUtc))
            {
                throw new TorroZoException("Calendar start and end time have not empty");
            }
        }
    }

    public static async Task<BusinessEvent?> CreateBusinessEventAsync(BusinessEvent model)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        Validate(model, db);
        // Status, completion and creation time are forced here, replacing whatever the caller
        // supplied.
        model.Status = EntityStatus.Active;
        model.IsCompleted = false;
        model.CreatedOnUtc = DateTime.UtcNow;
        // Tasks get their start set to the current time, overriding any caller value.
        if (model.EventType == BusinessEventType.Task)
        {
            model.StartOnUtc = DateTime.UtcNow;
        }

        var newId = await db.BusinessEvents.Insert(model).ExecuteInsertAsync();
        // ExecuteInsertAsync yields the new id; a result of zero or less returns null without
        // calling Commit.
        if (newId > 0)
        {
            // Link rows are written only for positive ids. If either link insert reports zero, the
            // method returns before Commit, so the event insert is left uncommitted too.
            if (model.AssociatedTargetId > 0)
            {
                var targetAssociation = new BusinessEventTargetAssociation
                {
                    EventId = newId,
                    TargetId = model.AssociatedTargetId
                };
                if ((await db.BusinessEventTargetAssociations
                        .Insert(targetAssociation, null, null, false)
                        .ExecuteInsertAsync()) == 0)
                        return null;
            }

            if (model.AssociatedLeadId > 0)
            {
                var leadAssociation = new BusinessEventLeadAssociation
                {
                    EventId = newId,
                    LeadId = model.AssociatedLeadId
                };
                if ((await db.BusinessEventLeadAssociations
                        .Insert(leadAssociation, null, null, false)
                        .ExecuteInsertAsync()) == 0)
                        return null;
            }
            // The read-back runs after Commit on a new DbCentre, so it returns the stored row
            // rather than the passed-in model.
            trans.Commit();
            model.Id = newId;
            return await GetBusinessEventAsync(newId);
        }

        return null;
    }

    public static async Task<BusinessEvent?> UpdateBusinessEventAsync(BusinessEvent businessEvent)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        Validate(businessEvent, db);
        var server = await db.BusinessEvents.Query("Id=@Id").Params(new {Id = businessEvent.Id}).FetchAsync();
        if (server == null) throw new Exception("The BusinessEvent id is invalid.");
        // An Unknown status is replaced by the stored one; any other value, Deleted included, is
        // written as given.
        if (businessEvent.Status == EntityStatus.Unknown) businessEvent.Status = server.Status;
        // Zero affected rows returns null without calling Commit.
        if ((await db.BusinessEvents.Update(businessEvent, "Id = @Id").ExecuteAsync()) <= 0) return null;
        trans.Commit();
        return await GetBusinessEventAsync(businessEvent.Id);
    }

    public static async Task<BusinessEvent?> GetBusinessEventAsync(long businessEventId)
    {
        // Ids of zero or less return null without opening a connection. The lookup filters on Id
        // only, so rows marked Deleted are still returned.
        if (businessEventId > 0)
        {
            using var db=  new DbCentre();
            return await db.BusinessEvents
                .Query("Id=@BusinessEventId")
                .Params(new { BusinessEventId = businessEventId})
                .FetchAsync();
        }

        return null;
    }

    public static async Task<bool> DeleteBusinessEventAsync(long businessEventId)
    {
        if (businessEventId > 0)
        {
            using var db=  new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // Soft delete: it commits and returns true only when exactly one row changed, so an
            // unknown id returns false.
            if ((await db.BusinessEvents.FullQuery<BusinessEvent>(
                        $@"update Business_Events set status = @status where Id = @BusinessEventId")
                    .Params(new { status = EntityStatus.Deleted, BusinessEventId = businessEventId})
                    .ExecuteAsync()) == 1)
            {
                trans.Commit();
                return true;
            }
        }

        return false;
    }

    
    public static async Task<int> DeleteBusinessEventsAsync(long ownerAccountId, long[] ids)
    {
        // An empty array returns 0 without touching the database.
        if (ids.Length > 0)
        {
            using var db=  new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // Ids are joined into the IN list text, e.g. {3, 7} gives "Id in (3,7)". The owner
            // condition means ids belonging to another owner are neither updated nor counted.
            var query = $@"update Business_Events set status = @status where OwnerAccountId=@OAI and Id in (";
            query += string.Join(',', ids);
            query += ")";
            var affectedRows = await db.BusinessEvents.FullQuery<BusinessEvent>(query)
                .Params(new
                {
                    OAI = ownerAccountId, 
                    status = EntityStatus.Deleted, 
                })
                .ExecuteAsync();
            // Commit happens only when at least one row changed; otherwise 0 is returned.
            if (affectedRows > 0)
            {
                trans.Commit();
                return affectedRows;
            }
        }
        return 0;
    }

    public static async Task<BusinessEventCollection?> GetBusinessEventsAsync(BusinessEventQuery sea)
    {
        using var db = new DbCentre();
        // Every search is limited to one owner and skips rows whose Status is 20.
        var where = " OwnerAccountId = @OwnerAccountId";
        where += " and Status <> 20";
        if (sea.NameKeywords.IsNotNullOrEmpty()) { where += " and Name like '%'+@NameKeywords+'%' "; }
        if (sea.EventType != null)
        {
            where += " and EventType=@EventType";
            // Tasks filter on StartOnUtc, adding each bound only when it is valid. Events are kept
            // when their span overlaps the range, and a null bound makes ISNULL compare the column
            // with itself, which drops that side. E.g. From 10:00 and To 12:00 keeps an event from
            // 11:30 to 13:00 but drops one that ends at 09:00.
            if (sea.EventType == BusinessEventType.Task)
            {
                if (DateTimeUtils.IsValidSqlDateTime(sea.StartOnUtcFrom))
                {
                    where += " and StartOnUtc >= @StartOnUtcFrom";
                }

                if (DateTimeUtils.IsValidSqlDateTime(sea.StartOnUtcTo))
                {
                    where += " and StartOnUtc <= @StartOnUtcTo";
                }
            }
            else if (sea.EventType == BusinessEventType.Event)
            {
                where += " and not (EndOnUtc < ISNULL(@StartOnUtcFrom,EndOnUtc) or StartOnUtc> ISNULL(@StartOnUtcTo,StartOnUtc))";
            }
        }

        if (sea.FreeBusyStatus != null)
        {
            where += " and FreeBusyStatus=@FreeBusyStatus";
        }

        // IsCompleted is written into the SQL as 1 or 0 rather than passed as a parameter.
        if (sea.IsCompleted != null) { where += " and IsCompleted = " + (sea.IsCompleted == true ? "1" : "0"); }


        // These subqueries read the link tables that CreateBusinessEventAsync fills.
        if (sea.AssociationData?.TargetId > 0)
        {
            where += " and Id in (select EventId from Business_Events_Targets where TargetId=@targetId)";
        }
        if (sea.AssociationData?.LeadId > 0)
        {
            where += " and Id in (select EventId from Business_Events_Leads where LeadId=@leadId)";
        }


        // Sort is rewritten on the caller's query object. Priority and StartOnUtc map to fixed
        // orderings, and any other value, null included, becomes newest id first.
        if (sea.Sort == "Priority")
        {
            sea.Sort = "Priority desc,Id asc";
        }
        else if (sea.Sort == "StartOnUtc")
        {
            sea.Sort = "StartOnUtc asc";
        }
        else
        {
            sea.Sort = "Id desc";
        }

        var query = db.BusinessEvents.Query(where, sea.Sort).Params(new
        {
            sea.OwnerAccountId,
            sea.NameKeywords,
            sea.EventType,
            sea.FreeBusyStatus,
            sea.StartOnUtcFrom,
            sea.StartOnUtcTo,
            targetId = sea?.AssociationData?.TargetId,
            leadId = sea?.AssociationData?.LeadId
        });

        // A positive PageSize fetches the page at PageIndex; zero or less returns every matching
        // row.
        return sea.PageSize > 0
            ? await query.Paginated(sea.PageIndex, sea.PageSize).FetchAsync<BusinessEvent, BusinessEventCollection>()
            : await query.FetchAsync<BusinessEvent, BusinessEventCollection>();
    }
}

/*
 * Static data-access methods for message templates, each opening its own DbCentre and building SQL
 * through the MessageTemplates table helper. Create, update and soft-delete check their input, run
 * inside a transaction and call Commit only after the database reports a new key or affected rows.
 * Otherwise they return null or false, leaving the transaction uncommitted when it is disposed.
 * Lookups add one WHERE condition for each filter supplied and bind every value through a single
 * anonymous parameter object. Rejected input gives null, false or an empty object rather than an
 * exception.
 */
using TorroZo.Common.Messaging;
using TorroZo.Restme.Dapper;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TorroZo.Data.Messaging;

public static class MessageTemplateCommand
{
    public static async Task<TorroZoMessageTemplate> CreateNewTemplateAsync(TorroZoMessageTemplate template)
    {
        // A new template needs a positive AccountId, an Id of 0, and either a positive
        // AssociatedWorkflowTaskId or a non-empty SystemDefinedActionId. A null template fails the
        // first test because the lifted comparison with null is false.
        if (!(template?.AccountId > 0) ||
            ((template.AssociatedWorkflowTaskId <= 0 &&
             template.SystemDefinedActionId.IsNullOrEmpty()) ||
             template.Id != 0))
        {
            return null; //Bad request
        }

        using var dbCentre = new DbCentre();
        using var transaction = await dbCentre.GetDbTransactionAsync();
        template.CreatedOnUtc = DateTime.UtcNow;
        // grabKey makes the insert return the generated key, which becomes the template's Id. A
        // result of 0 or less is treated as failure, so Commit is skipped.
        template.Id = await (dbCentre.MessageTemplates
            .Insert(template,
                grabKey: true))
            .ExecuteInsertAsync();

        if (template.Id <= 0)
        {
            return null; //Something went wrong
        }

        transaction.Commit();
        return template;
    }

    /// <summary>
    /// Applies no status condition, so a soft-deleted template is still returned by its Id.
    /// </summary>
    public static async Task<TorroZoMessageTemplate> GetTemplateByIdAsync(long templateId)
    {
        if (templateId <= 0)
        {
            return null; //bad request
        }

        using var db = new DbCentre();
        return await (db.MessageTemplates
            .Query("Id = @templateId")
            .Params(new
            {
                templateId
            })).FetchAsync<TorroZoMessageTemplate>();
    }

    public static async Task<TorroZoMessageTemplate> GetTemplateAsync(
        long accountId,
        long siteId = 0,
        long salesChannelId = 0,
        string systemDefinedActionId = null,
        long associatedWorkflowTaskId = 0)
    {
        // Unlike the other guards, an invalid account gives an empty template here, not null.
        if (accountId <= 0)
        {
            return new TorroZoMessageTemplate();
        }

        using var db = new DbCentre();
        // ISNULL(accountId,@accountId) = @accountId matches rows for this account and also rows
        // with no account. Only status 10 is searched.
        var query = " ISNULL(accountId,@accountId) = @accountId and status = 10";

        if (systemDefinedActionId.IsNotNullOrEmpty())
        {
            query += " and systemDefinedActionId = @systemDefinedActionId";
        }

        if (associatedWorkflowTaskId > 0)
        {
            query += " and associatedWorkflowTaskId = @associatedWorkflowTaskId";
        }

        if (siteId > 0)
        {
            // The same ISNULL pattern lets a row with a null siteId or salesChannelId match any
            // requested value.
            query += " and ISNULL(siteId,@siteId) = @siteId";
        }

        if (salesChannelId > 0)
        {
            query += " and ISNULL(salesChannelId,@salesChannelId) = @salesChannelId";
        }

        // In SQL Server, NULLs sort last in descending order. A row with accountId 5 therefore
        // comes before a generic row with a NULL accountId, and the same holds for site and
        // channel.
        return await db.MessageTemplates
            .Query(query, "accountId desc, siteID desc, salesChannelId desc")
            .Params(new
            {
                accountId,
                siteId,
                salesChannelId,
                systemDefinedActionId,
                associatedWorkflowTaskId
            })
            .FetchAsync<TorroZoMessageTemplate>();
    }

    public static async Task<TorroZoMessageTemplate> UpdateTemplateAsync(TorroZoMessageTemplate template)
    {
        // Uses the same rules as creation, except the template must already have a positive Id.
        if (!(template?.Id > 0) ||
            template.AccountId <= 0 ||
            (template.AssociatedWorkflowTaskId <= 0 &&
             template.SystemDefinedActionId.IsNullOrEmpty()))
        {
            return null; //bad request
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // @Id is bound from the template's own Id property. Zero affected rows means no row has
        // that Id.
        var affectedRows = await db.MessageTemplates
            .Update(template, "Id = @Id")
            .ExecuteAsync();
        if (affectedRows <= 0)
        {
            return null; //something went wrong
        }

        transaction.Commit();
        return template;
    }

    public static async Task<bool> DeleteTemplateAsync(long templateId)
    {
        if (templateId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        // Soft delete: only the Status column is set to EntityStatus.Deleted, and the row stays in
        // the table.
        var query = db.MessageTemplates
            .Update(new Dictionary<string, string>
            {
                ["Status"] = "Status"
            }, "Id = @Id",
                new
                {
                    Status = EntityStatus.Deleted,
                    Id = templateId
                });
        var affectedRows = await query.ExecuteAsync();
        if (affectedRows <= 0)
        {
            return false; //something went wrong
        }

        transaction.Commit();
        return true;
    }

    public static async Task<TorroZoMessageTemplateCollection> GetTemplatesAsync(
        int pageIndex,
        int pageSize,
        long accountId,
        long siteId = 0,
        long salesChannelId = 0,
        string systemDefinedActionId = null,
        long associatedWorkflowId = 0,
        long associatedWorkflowTaskId = 0,
        EntityStatus? status = null)
    {
        if (accountId <= 0)
        {
            return new TorroZoMessageTemplateCollection();
        }

        using var db = new DbCentre();
        // Unlike GetTemplateAsync, the account must match exactly, so rows with no account are
        // excluded.
        var query = "accountId = @accountId";
        if (status.HasValue)
        {
            query += " and status = @status";
        }
        else
        {
            // With no status given, only status 10 rows are returned.
            query += " and status = 10";
        }

        if (systemDefinedActionId.IsNotNullOrEmpty())
        {
            query += " and systemDefinedActionId = @systemDefinedActionId";
        }

        if (associatedWorkflowId > 0)
        {
            query += " and associatedWorkflowId = @associatedWorkflowId";
        }

        if (associatedWorkflowTaskId > 0)
        {
            query += " and associatedWorkflowTaskId = @associatedWorkflowTaskId";
        }

        if (siteId > 0)
        {
            query += " and ISNULL(siteId,@siteId) = @siteId";
        }

        if (salesChannelId > 0)
        {
            query += " and ISNULL(salesChannelId,@salesChannelId) = @salesChannelId";
        }

        // Each row scores 1 for a matching siteId and 1 for a matching salesChannelId. A row
        // matching both (score 2) comes before a row matching one, and ties are broken by newest
        // Id. A NULL column scores 0 because the comparison is not true.
        return await db.MessageTemplates
            .Query(query)
            .Params(new
            {
                accountId,
                siteId,
                salesChannelId,
                systemDefinedActionId,
                associatedWorkflowId,
                associatedWorkflowTaskId,
                status
            })
            .Paginated(pageIndex, pageSize, " (IIF(siteId = @siteId,1,0) + IIF(salesChannelId = @salesChannelId,1,0)) desc, Id desc")
            .FetchAsync<TorroZoMessageTemplate, TorroZoMessageTemplateCollection>();
    }

    public static async Task<TorroZoMessageTemplateCollection> GetTemplatesAsync(TorroZoMessageTemplateQuery filter)
    {
        var collection = new TorroZoMessageTemplateCollection();
        if (filter == null)
        {
            return collection;
        }

        using var db = new DbCentre();

        // Both status 10 and status 30 rows are included. A Status filter narrows this further.
        var query = $"select * from MessageTemplates where Status in (10,30)";
        if (filter.MessageType.HasValue)
        {
            query += " and MessageType=@MessageType";
        }

        // MessageSenderId takes precedence. AccountId applies only when no sender is given,
        // through the account's status 10 senders.
        if (filter.MessageSenderId > 0)
        {
            query += " and MessageSenderId=@MessageSenderId";
        }
        else if (filter.AccountId > 0)
        {
            query += " and MessageSenderId in (select Id from MessageSenders where Status=10 and AccountId=@AccountId)";
        }

        if (filter.Status.HasValue)
        {
            query += " and Status=@Status";
        }

        if (filter.NameKeywords.IsNotNullOrEmpty())
        {
            // The keyword is bound as a parameter and wrapped in wildcards inside SQL, so it is
            // searched for as a substring of name or MessageTitle.
            query += " and (name like '%'+@nameKeywords+'%' or MessageTitle like '%'+@nameKeywords+'%')";
        }

        // Sort becomes ORDER BY text, so it must be a comma-separated list of word names, each
        // with optional asc or desc. "Name asc, Id desc" passes, while "Id desc)" fails and
        // becomes "Id desc". This overwrites Sort on the caller's filter.
        if (filter.Sort.IsNullOrEmpty() || !Regex.IsMatch(filter.Sort, @"^\w+(\s+(asc|desc))?(\s*,\s*\w+(\s+(asc|desc))?)*$", RegexOptions.IgnoreCase))
        {
            filter.Sort = "Id desc";
        }

        collection = await db.MessageTemplates
            .FullQuery(query)
            .Params(new
            {
                filter.AccountId,
                filter.MessageType,
                filter.MessageSenderId,
                filter.Status,
                filter.NameKeywords
            })
            .Paginated(filter.PageIndex, filter.PageSize, filter.Sort)
            .FetchAsync<TorroZoMessageTemplate, TorroZoMessageTemplateCollection>();
        return collection;
    }

    /// <summary>
    /// Returns the same row as GetTemplateByIdAsync, but written as a full SELECT statement rather
    /// than a WHERE clause.
    /// </summary>
    public static async Task<TorroZoMessageTemplate> GetTemplateAsync(long templateId)
    {
        if (templateId <= 0)
        {
            return null; //bad request
        }

        using var db = new DbCentre();
        return await (db.MessageTemplates
            .FullQuery("select * from MessageTemplates where Id = @templateId")
            .Params(new
            {
                templateId
            })).FetchAsync<TorroZoMessageTemplate>();
    }
}

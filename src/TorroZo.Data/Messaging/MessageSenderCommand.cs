/*
 * Creates, lists, updates and soft-deletes message senders in the database. Each write runs in a
 * transaction and commits only when a row was affected. Create and update then re-read the row
 * through GetMessageSenderAsync, so the caller gets the stored state. Deletion only changes the
 * row's status.
 */
using TorroZo.Common.Messaging;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Messaging;

public static class MessageSenderCommand
{
    public static async Task<TorroZoMessageSender> CreateNewMessageSenderAsync(TorroZoMessageSender sender)
    {
        // Only new senders (Id 0) that belong to an account are inserted. Otherwise, or if no key
        // comes back, the method returns null.
        if (sender?.AccountId > 0 && sender.Id == 0)
        {
            using (var db = new DbCentre())
            {
                using var transaction = await db.GetDbTransactionAsync();
                var senderId = await db.MessageSenders.Insert(sender, grabKey: true)
                                       .ExecuteInsertAsync();
                if (senderId > 0)
                {
                    transaction.Commit();
                    return await GetMessageSenderAsync(senderId);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null for a non-positive id without querying.
    /// </summary>
    private static async Task<TorroZoMessageSender> GetMessageSenderAsync(long id)
    {
        if (id <= 0) return null;
        using var db = new DbCentre();
        return await db.MessageSenders.Query("Id = @id")
                       .Params(new { id })
                       .FetchAsync<TorroZoMessageSender>();
    }

    /// <summary>
    /// Lists an account's senders with status 10. A non-positive accountId returns an empty
    /// collection rather than null.
    /// </summary>
    public static async Task<TorroZoMessageSenderCollection> GetMessageSendersAsync(long accountId,
        long siteId = 0, long salesChannelId = 0, TorroZoMessageSenderType? senderType = null,
        TorroZoMessageType? messageType = null)
    {
        if (accountId > 0)
        {
            using (var db = new DbCentre())
            {
                var query = " accountId = @accountId and status = 10";
                if (siteId > 0)
                {
                    // ISNULL on siteId and salesChannelId lets rows with no site or channel match
                    // any requested one.
                    query += " and ISNULL(siteId,@siteId) = @siteId";
                }

                if (salesChannelId > 0)
                {
                    query += " and ISNULL(SalesChannelID, @salesChannelId) = @salesChannelId";
                }

                if (senderType.HasValue)
                {
                    query += " and senderType = @senderType";
                }

                if (messageType.HasValue)
                {
                    query += " and messageType = @messageType";
                }

                // Rows are ranked by how many of siteId and salesChannelId match exactly. A row
                // matching both scores 2, and one with a null site but a matching channel scores
                // 1, so the most specific sender comes first.
                return await db.MessageSenders.Query(query,
                                   orderBy: " (IIF(siteId = @siteId,1,0) + IIF(salesChannelId = @salesChannelId,1,0)) desc")
                               .Params(new { accountId, siteId, salesChannelId, senderType, messageType })
                               .FetchAsync<TorroZoMessageSender, TorroZoMessageSenderCollection>();
            }
        }

        return new TorroZoMessageSenderCollection();
    }


    public static async Task<TorroZoMessageSender> UpdateMessageSenderAsync(TorroZoMessageSender sender)
    {
        // Requires an existing Id and an account. Returns the re-read row, or null when no row
        // changed.
        if (!(sender?.Id > 0) || sender.AccountId <= 0)
        {
            return null;
        }

        using (var db = new DbCentre())
        {
            using var transaction = await db.GetDbTransactionAsync();
            var count = await db.MessageSenders.Update(sender, "Id = @Id").ExecuteAsync();
            if (count <= 0)
            {
                return null;
            }

            transaction.Commit();
            return await GetMessageSenderAsync(sender.Id);
        }
    }

    public static async Task<bool> DeleteMessageSenderAsync(long senderId)
    {
        if (senderId <= 0)
        {
            return false;
        }

        using (var db = new DbCentre())
        {
            using var transaction = await db.GetDbTransactionAsync();
            // Only Status appears in the column map, and its value, Deleted, comes from the
            // anonymous parameter object. The row is kept, and the status filter in
            // GetMessageSendersAsync then excludes it.
            var count = await db.MessageSenders.Update(new Dictionary<string, string> { { "Status", "Status" } }, "Id = @Id",
                    new { Id = senderId, Status = EntityStatus.Deleted }).ExecuteAsync();
            if (count <= 0)
            {
                return false;
            }

            transaction.Commit();
            return true;
        }
    }
}

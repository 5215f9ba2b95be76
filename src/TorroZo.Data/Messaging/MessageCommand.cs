/*
 * Reads and writes platform messages, trying the search index first and falling back to the
 * database, and manages quarantined or dropped mail that lives only in the search index. Message
 * reads use the index unless skipCache is set. They fall back to SQL when the index misses, the
 * count is invalid or the search throws. Each successful database write queues an
 * UpdateMessageSearchIndex job rather than writing the index directly. Quarantine operations first
 * look a document up by its index id. They then either copy it to oemails_out and delete it from
 * its source index, or simply delete it.
 */
using System.Linq.Expressions;
using Nest;
using TorroZo.Common;
using TorroZo.Common.Messaging;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Messaging;

public static class MessageCommand
{
    /// <summary>
    /// Returns null for a non-positive id without touching the index or the database.
    /// </summary>
    public static async Task<TorroZoMessage> GetMessageAsync(long messageId, bool skipCache = false)
    {
        TorroZoMessage message = null;
        if (messageId <= 0)
        {
            return message;
        }

        if (skipCache == false)
        {
            message = await PlatformIndex.GetFromIndexAsync<TorroZoMessage>(messageId);
            // The index copy is accepted only when its Id equals the requested id; a null or
            // mismatched result falls through to the database.
            if (message?.Id == messageId)
            {
                return message;
            }
        }

        using var db = new DbCentre();
        message = await db.Messages.Query("Id = @messageId")
                          .Params(new { messageId })
                          .FetchAsync<TorroZoMessage>();
        // A database hit while caching is in use queues a reindex, because the index did not have
        // the row. With skipCache set, the row is returned without queuing anything.
        // CreateNewMessageAsync relies on this, since it has already queued its own job.
        if (message?.Id != messageId || skipCache) return message;
        OeCore.Instance.QueueJob<TorroZoMessage>(JobQueueType.UpdateMessageSearchIndex, messageId);

        return message;
    }


    /// <summary>
    /// T picks the document type and TC the returned collection. The result is built as a
    /// WebhookPayloadCollection or a TorroZoMessageCollection and cast with as. If TC is not that
    /// type or one of its bases, the method returns null.
    /// </summary>
    public static async Task<TC> GetMessagesAsync<T, TC>(int pageIndex, int pageSize,
        TorroZoMessageType? messageType = null, long createdByUserId = 0,
        long associatedTemplateId = 0, EntityStatus? entityStatus = null, long associatedJobId = 0,
        bool skipCache = false)
        where T : TorroZoMessage where TC : BaseEntityCollection<T>
    {
        if (skipCache == false)
        {
            SearchDescriptor<TorroZoMessage> searchQuery = new SearchDescriptor<TorroZoMessage>();
            CountDescriptor<TorroZoMessage> countDescriptor = new CountDescriptor<TorroZoMessage>();
            searchQuery = searchQuery.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(TorroZoMessage)));
            countDescriptor = countDescriptor.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(TorroZoMessage)));
            var query = new QueryContainerDescriptor<TorroZoMessage>();
            QueryContainer queryContainer = new QueryContainer();
            // With no status given, only Active messages match. Every other filter is ANDed onto
            // the same container, and a zero or null argument adds no clause.
            if (!entityStatus.HasValue)
            {
                // apply default entity status query
                queryContainer = queryContainer && query.Term(message => message.Status, EntityStatus.Active);
            }
            else
            {
                queryContainer = queryContainer && query.Term(message => message.Status, entityStatus.Value);
            }

            if (messageType.HasValue)
            {
                queryContainer = queryContainer && query.Term(message => message.MessageType, (int)messageType.Value);
            }

            if (createdByUserId > 0)
            {
                queryContainer = queryContainer && query.Term(message => message.CreatedByUserId, createdByUserId);
            }

            if (associatedTemplateId > 0)
            {
                queryContainer = queryContainer &&
                                 query.Term(message => message.AssociatedMessageTemplateId, associatedTemplateId);
            }

            if (associatedJobId > 0)
            {
                queryContainer = queryContainer && query.Term(message => message.AssociatedJobId, associatedJobId);
            }

            // From is a document offset: pageIndex 2 with pageSize 25 skips 50 and returns items
            // 51 to 75. The count query shares the filters, so TotalRecordsCount is the full match
            // count, not the page size.
            searchQuery = searchQuery.From(pageIndex * pageSize).Size(pageSize).Query(q => queryContainer);
            countDescriptor = countDescriptor.Query(q => queryContainer);

            try
            {
                var esCountResponse = await OeCore.Instance.Elastic.CountAsync<TorroZoMessage>(c => countDescriptor);

                // An invalid count response skips both index branches and drops through to the SQL
                // path below.
                if (esCountResponse.IsValid)
                {
                    ISearchResponse<T> searchResponse = null;
                    // When nothing matches, the search is skipped and searchResponse stays null.
                    // The checks below then return an empty page with a count of zero.
                    if (esCountResponse.Count > 0)
                    {
                        searchResponse = await OeCore.Instance.Elastic.SearchAsync<T>(searchQuery);
                    }

                    // Both branches return the same shape and differ only in the concrete
                    // collection type and the per-document cast.
                    if (typeof(T) == typeof(WebhookPayload))
                    {
                        var result = new WebhookPayloadCollection
                        {
                            TotalRecordsCount = esCountResponse.Count
                        };
                        if (searchResponse != null && searchResponse.IsValid && searchResponse.Total > 0)
                        {
                            result.AddRange(searchResponse.Documents.Select(c => c as WebhookPayload));
                        }

                        return (object)result as TC;
                    }
                    else
                    {
                        var result = new TorroZoMessageCollection
                        {
                            TotalRecordsCount = esCountResponse.Count
                        };

                        if (searchResponse != null && searchResponse.IsValid && searchResponse.Total > 0)
                        {
                            result.AddRange(searchResponse.Documents);
                        }

                        return (object)result as TC;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the call still answers from the
                // database.
                OeCore.LogError("ES query error on MessageCommand.GetMessages().", ex);
            }
        }

        using var db = new DbCentre();
        // The SQL mirrors the index filters. ISNULL(createdByUserId, @createdByUserId) lets rows
        // with no creator match any requested user.
        var queryString = !entityStatus.HasValue ? " status = 10" : " status = @entityStatus";
        if (messageType.HasValue)
        {
            queryString += "  and messageType = @messageType";
        }

        if (createdByUserId > 0)
        {
            queryString += "  and ISNULL(createdByUserId,@createdByUserId) = @createdByUserId";
        }

        if (associatedTemplateId > 0)
        {
            queryString += "  and associatedMessageTemplateId = @associatedTemplateId";
        }

        if (associatedJobId > 0)
        {
            queryString += "  and associatedJobId = @associatedJobId";
        }

        // The same parameter object serves every variant of the query string; parameters the
        // string does not reference are simply present.
        var messages =
            await db.Messages.Query(queryString)
                    .Params(new
                    {
                        messageType, createdByUserId, associatedTemplateId, entityStatus,
                        associatedJobId
                    })
                    .Paginated(pageIndex, pageSize, "Id asc")
                    .FetchAsync<TC>();


        // For WebhookPayload, the fetched collection is re-wrapped with the same total count. An
        // empty fetch returns the wrapper with no items.
        if (typeof(T) != typeof(WebhookPayload)) return messages;
        var payloadResult = new WebhookPayloadCollection { TotalRecordsCount = messages.TotalRecordsCount };
        if (!(messages?.Count > 0)) return (object)payloadResult as TC;
        payloadResult.AddRange(messages.Select(item => item as WebhookPayload));

        return (object)payloadResult as TC;
    }


    /// <summary>
    /// Inserts only when the message links to a template or a job and has recipients. Otherwise, or
    /// when the insert yields no key, it returns null.
    /// </summary>
    public static async Task<TorroZoMessage> CreateNewMessageAsync(TorroZoMessage message)
    {
        if (message?.AssociatedMessageTemplateId > 0 || message?.AssociatedJobId > 0)
        {
            if (message.RecipientAddressesInString.IsNotNullOrEmpty())
            {
                using (var db = new DbCentre())
                {
                    using var transaction = await db.GetDbTransactionAsync();
                    var messageId = await db.Messages.Insert(message, grabKey: true)
                                            .ExecuteInsertAsync();
                    if (messageId <= 0) return null;
                    // The commit comes before the index job is queued, and the re-read skips the
                    // cache, so the result comes from the committed database row.
                    transaction.Commit();
                    OeCore.Instance.QueueJob<TorroZoMessage>(JobQueueType.UpdateMessageSearchIndex, messageId);
                    return await GetMessageAsync(messageId, skipCache: true);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns false for a non-positive id or when no row was updated. The index job is queued only
    /// after the commit, so it is never queued for an update that was rolled back.
    /// </summary>
    public static async Task<bool> MarkMessageAsSentAsync(long messageId, string responseContent = null)
    {
        if (messageId <= 0) return false;
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        var result =
            await db.Messages.FullQuery(
                        "update messages set isSent = 1, sentOnUtc=@sentOnUtc, responseContent=@responseContent  where id=@messageId")
                    .Params(new { sentOnUtc = DateTime.UtcNow, messageId, responseContent })
                    .ExecuteAsync();
        if (result <= 0) return false;
        transaction.Commit();
        OeCore.Instance.QueueJob<TorroZoMessage>(JobQueueType.UpdateMessageSearchIndex, messageId);
        return true;
    }

    /// <summary>
    /// Searches the quarantine index, or the drop index when searchDroppedEmails is set, for mail
    /// whose matched recipients include recipientMailbox as an exact keyword value, newest first.
    /// An empty mailbox returns an empty collection without querying.
    /// </summary>
    public static async Task<TorroZoMailMessageCourierCollection> GetTorroZoMailQuarantinedMessagesAsync(int pageIndex,
        int pageSize, string recipientMailbox, DateTime? receivedOnUtcFrom = null, bool searchDroppedEmails = false)
    {
        var result = new TorroZoMailMessageCourierCollection();

        if (recipientMailbox.IsNotNullOrEmpty())
        {
            // fetch quarantined emails based on senderAddress and valid range
            var emailIndex = searchDroppedEmails ? "oemails_drop" : "oemails_quarantine";
            var queryContainer = new QueryContainer();
            var query = new QueryContainerDescriptor<TorroZoMailMessageCourier>();
            queryContainer &=
                query.Terms(p => p.Field(c => c.MxDeliveryRecord.MatchedRecipients.Suffix("keyword")).Terms(recipientMailbox));
            // The date floor applies only when a value is given and IsValidSqlDateTime accepts it.
            if (receivedOnUtcFrom is { } && receivedOnUtcFrom.Value.IsValidSqlDateTime())
            {
                queryContainer &= query.DateRange(cus => cus.Field(c => c.CreatedOnUtc).GreaterThanOrEquals(receivedOnUtcFrom.Value));
            }

            var searchQuery = new SearchDescriptor<TorroZoMailMessageCourier>().Index(emailIndex)
                                                                              .Query(q => queryContainer)
                                                                              .Sort(s => s.Field(c => c.CreatedOnUtc,
                                                                                   SortOrder.Descending));
            // A non-positive pageSize or a negative pageIndex returns the first 1000 documents
            // instead of a page; for example, pageSize 0 yields the newest 1000.
            if (pageSize > 0 && pageIndex >= 0)
            {
                searchQuery = searchQuery.Size(pageSize).From(pageIndex * pageSize);
            }
            else
            {
                searchQuery = searchQuery.Size(1000);
            }

            var response =
                await OeCore.Instance.Elastic.SearchAsync<TorroZoMailMessageCourier>(q => searchQuery);
            var esCountResponse = await OeCore.Instance.Elastic.CountAsync<TorroZoMailMessageCourier>(q =>
                q.Index(emailIndex)
                 .Query(c => queryContainer));
            // Both responses must be valid. Otherwise the collection stays empty and its total is
            // left unset.
            if (response.IsValid && esCountResponse.IsValid)
            {
                result.TotalRecordsCount = esCountResponse.Count;
                result.AddRange(response.Documents);
            }
        }

        return result;
    }

    /// <summary>
    /// Fetches a single document by index id from the quarantine or drop index. Returns null when
    /// the id is empty, the search is invalid or nothing matches.
    /// </summary>
    public static async Task<TorroZoMailMessageCourier> GetQuarantinedMessageAsync(string quarantinedMessageSearchIndexId,
        bool isDroppedMessage = false)
    {
        if (quarantinedMessageSearchIndexId.IsNotNullOrEmpty())
        {
            var emailIndex = isDroppedMessage ? "oemails_drop" : "oemails_quarantine";
            var queryContainer = new QueryContainer();
            var query = new QueryContainerDescriptor<TorroZoMailMessageCourier>();
            queryContainer &=
                query.Ids(v => v.Values(quarantinedMessageSearchIndexId));
            var searchQuery = new SearchDescriptor<TorroZoMailMessageCourier>().Index(emailIndex)
                                                                              .Query(q => queryContainer)
                                                                              .Sort(s => s.Field(c => c.CreatedOnUtc,
                                                                                   SortOrder.Descending));


            var response =
                await OeCore.Instance.Elastic.SearchAsync<TorroZoMailMessageCourier>(q => searchQuery);
            if (response.IsValid && (response.Documents.Count > 0))
            {
                return response.Documents.FirstOrDefault();
            }
        }

        return null;
    }

    // using indexId to get original message and move it to the "oemails_out" folder as a new index
    public static async Task<bool> RedeliverQuarantinedMessageAsync(string quarantinedMessageSearchIndexId,
        bool fromDroppedMessage = false)
    {
        // Proceeds only when the document is found and carries a SearchIndexId, which is reused as
        // its id in oemails_out.
        var msg = await GetQuarantinedMessageAsync(quarantinedMessageSearchIndexId, fromDroppedMessage);
        if (msg != null && msg.SearchIndexId.IsNotNullOrEmpty())
        {
            try
            {
                var queryPromise = await PlatformIndex.IndexItAsync(msg, msg.SearchIndexId,
                    indexName: "oemails_out");
                // The source copy is deleted only after the copy to oemails_out succeeds, so a
                // failed copy leaves the mail where it was. The resend job is queued last, once
                // the mail is in oemails_out.
                if (queryPromise.ElasticIndexResponse?.IsValid ?? false)
                {
                    // re-index is successful - now, mark original email dropped on quarentime
                    await PlatformIndex.IndexDeleteAsync(msg,
                        indexName: fromDroppedMessage ? "oemails_drop" : "oemails_quarantine");
                    OeCore.Instance.QueueJob<TorroZoMailMessageCourier>(
                        JobQueueType.TorroZoMailSMTPCourierResendFromQuarantine,
                        quarantinedMessageSearchIndexId);
                    return true;
                }

                return false;
            }
            catch
            {
                // Any exception, including one raised after the copy succeeded, yields false.
                return false;
            }
        }

        return false;
    }

    public static async Task<bool> DeleteQuarantinedMessageAsync(string quarantinedMessageSearchIndexId,
        bool fromDroppedMessage = false)
    {
        // Returns false when the document is not found, the delete throws, or its response is
        // missing or invalid.
        var msg = await GetQuarantinedMessageAsync(quarantinedMessageSearchIndexId, fromDroppedMessage);
        if (msg != null && msg.SearchIndexId.IsNotNullOrEmpty())
        {
            try
            {
                var deletePromise = await PlatformIndex.IndexDeleteAsync(msg,
                    indexName: fromDroppedMessage ? "oemails_drop" : "oemails_quarantine");

                return deletePromise?.ElasticDeleteResponse?.IsValid ?? false;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }
}

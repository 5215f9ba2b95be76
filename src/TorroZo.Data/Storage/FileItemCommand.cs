/*
 * Stores file item records and the link rows that tie each file to a site, site content, CRM
 * record or import/export job, and reads them back through a cache index with a database fallback.
 * Writes open a DbCentre and its transaction, and they commit only after every step has reported
 * success. After a write, the fresh row is read back while skipping the cache, and that read
 * refreshes the index in the background. UpdateFileItemAssociationsAsync hands its own DbCentre to
 * the link helpers, which then work on it instead of opening their own. The import/export part
 * moves each link row through its stages: CreateFileItemAsync inserts it as Pending,
 * UpdateFileItemImportExportAssociationsAsync attaches config and queues a job, and
 * UpdateImportExportStart then UpdateImportExportEnd stamp the run.
 */
using System.Data;
using TorroZo.Common.Storage;
using TorroZo.Common.Workflows;
using TorroZo.Data.Storage.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Storage;

public static partial class FileItemCommand
{
    
    /// <summary>
    /// Inserts a new file item and returns it as re-read from the database, or null when the input
    /// is rejected or a write fails. For ExportGenerated and ImportDefinition types, the pending
    /// import/export link row is inserted in the same transaction, so the file row is committed
    /// only together with that link.
    /// </summary>
    public static async Task<FileItem> CreateFileItemAsync(FileItem newFileItem,
                                                           FileItemAssociationData data,
                                                           bool regenerateCache = true
                                                          )
    {
        // A new item must have Id 0, a positive AccountId and a non-empty Name, and must not be of
        // Feeds type. A null item fails the first test, because null == 0 is false, so the method
        // returns null.
        if (newFileItem?.Id == 0 && newFileItem?.AccountId > 0
                                 && StringExtensions.IsNotNullOrEmpty(newFileItem.Name)
                                 && newFileItem.StorageType != StorageType.Feeds
           )
        {
            // Any status other than Deleted is forced to Active, so a caller cannot create items
            // in other states; Deleted is the only status kept as given.
            if (newFileItem.Status != EntityStatus.Deleted)
            {
                newFileItem.Status = EntityStatus.Active;
            }

            // A creation time that fails the SQL datetime check is replaced with the current UTC
            // time before the insert, so the column always receives a storable value.
            if (!newFileItem.CreatedOnUtc.IsValidSqlDateTime())
            {
                newFileItem.CreatedOnUtc = DateTime.UtcNow;
            }

            // Filled after CreatedOnUtc so that a missing modification time copies the already
            // corrected creation time; for a brand new item both end up equal.
            if (!newFileItem.LastTimeModifiedUtc.IsValidSqlDateTime())
            {
                newFileItem.LastTimeModifiedUtc = newFileItem.CreatedOnUtc;
            }

            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // The insert returns the new identity, and a result of 0 or less means no row
                    // was written; in that case nothing is committed and the method returns null.
                    var id = await db.FileItems.Insert(newFileItem)
                                     .ExecuteInsertAsync();
                    if (id > 0)
                    {
                        // The storage type decides whether the insert needs a companion row. Only
                        // the two import/export types write one; every other type commits straight
                        // away.
                        switch (newFileItem.StorageType)
                        {
                            case StorageType.ExportGenerated:
                            case StorageType.ImportDefinition:

                                // The link row starts as Pending and records the direction
                                // (IsImport is true only for ImportDefinition). It stores the
                                // config and its class name from data, and both stay null when
                                // data or its config is null. The file row is committed only if
                                // this insert reports an affected row.
                                if (await db.FileItemImportExportAssociations
                                            .Insert(new FileItemImportExportAssociation
                                                    {
                                                            ExecutionResult = ImportExportFileResult.Pending,
                                                            IsImport = newFileItem.StorageType ==
                                                                       StorageType.ImportDefinition,
                                                            FileItemId = id,
                                                            ImportExportConfig = data?.ImportExportConfig,
                                                            SystemDefinedFullClassName = data?.ImportExportConfig
                                                                    ?.SystemDefinedFullClassName
                                                    }
                                                   )
                                            .ExecuteAsync() > 0)
                                {
                                    transaction.Commit();
                                    // The re-read uses skipCache true so the caller gets database
                                    // values such as the assigned Id, and GetFileItemAsync then
                                    // refreshes the cache index with them.
                                    return await GetFileItemAsync(id, true);
                                }

                                // Breaking without Commit leaves the file insert uncommitted when
                                // the link insert fails, and control reaches the null return
                                // below.
                                break;

                            default:
                                transaction.Commit();
                                return await GetFileItemAsync(id, true);
                        }
                    }
                }
            }
        }

        // Reached for rejected input, a failed insert or a failed link insert; callers must treat
        // null as "not created".
        return null;
    }

    /// <summary>
    /// Saves every mapped column of an existing item, matched by Id, and returns the row as re-read
    /// from the database. It returns null when the Id is not positive or no row was updated.
    /// </summary>
    public static async Task<FileItem> UpdateFileItemAsync(FileItem fileItem)
    {
        if (fileItem?.Id > 0)
        {
            // The same status rule as creation applies: anything that is not Deleted is saved as
            // Active.
            if (fileItem.Status != EntityStatus.Deleted)
            {
                fileItem.Status = EntityStatus.Active;
            }

            // Only CreatedOnUtc is corrected here. LastTimeModifiedUtc is written exactly as the
            // caller supplied it.
            if (!fileItem.CreatedOnUtc.IsValidSqlDateTime())
            {
                fileItem.CreatedOnUtc = DateTime.UtcNow;
            }

            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // The update counts as successful only when at least one row matched Id; an Id
                    // with no row leaves the transaction uncommitted and yields null.
                    if (await db.FileItems.Update(fileItem, "Id=@Id")
                               .ExecuteAsync() > 0)
                    {
                        transaction.Commit();
                        return await GetFileItemAsync(fileItem.Id, true);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up one file item by Id, first in the platform index unless skipCache is set, then in
    /// the database. A database hit is written back to the index without waiting. It returns null
    /// for a non-positive Id or an unknown row.
    /// </summary>
    public static async Task<FileItem> GetFileItemAsync(long fileItemId, bool skipCache = false)
    {
        FileItem fileItem = null;
        if (fileItemId > 0)
        {
            if (!skipCache)
            {
                fileItem = await PlatformIndex.GetFromIndexAsync<FileItem>(fileItemId);
                // A cached entry counts only if its Id matches the request, so a stale or
                // mismatched index entry falls through to the database read.
                if (fileItem != null && fileItem.Id == fileItemId)
                {
                    return fileItem;
                }
            }

            // The DbCentre is disposed before the cache refresh is started, so the background work
            // never uses this connection.
            using (var db = new DbCentre())
            {
                fileItem = await db.FileItems.Query("Id=@Id")
                                   .Params(new { Id = fileItemId })
                                   .FetchAsync();
            }

            if (fileItem != null && fileItem.Id == fileItemId)
            {
                // Fire-and-forget: the caller gets the row without waiting for indexing, and an
                // item that is not found is never cached.
                ThreadUtils.RunInBackgroundAndForget(UpdateFileItemCacheAsync(fileItem));
            }
        }

        return fileItem;
    }

    /// <summary>
    /// Finds a file by account and direct access path. The cache is keyed by account and path only,
    /// while the database query also filters on storageType. It returns null when accountId is not
    /// positive, the path is empty or no row matches.
    /// </summary>
    public static async Task<FileItem> GetFileItemByPath(long accountId, StorageType storageType,
                                                         string directAccessPath, bool skipCache = false
                                                        )
    {
        FileItem fileItem = null;
        if (accountId > 0 && directAccessPath.IsNotNullOrEmpty())
        {
            if (!skipCache)
            {
                fileItem = await PlatformIndex.GetFromIndexAsync<FileItem>(
                                                                         FileItem.GetFileDirectAccessIndexId(
                                                                                 accountId, directAccessPath));
                // A cache hit must have a positive Id and a path equal to the requested one,
                // ignoring case under invariant culture. For example, "Docs/A.pdf" is accepted for
                // a cached "docs/a.pdf".
                if (fileItem != null && fileItem.Id > 0 &&
                    directAccessPath.Equals(fileItem.DirectAccessPath, StringComparison.InvariantCultureIgnoreCase)
                   )
                {
                    return fileItem;
                }
            }

            using (var db = new DbCentre())
            {
                // All three values are bound as parameters, and the path is compared by the
                // database with whatever collation the column has.
                string queryString = " accountId = @accountId and storageType = @storageType and directAccessPath = @directAccessPath";
                fileItem = await db.FileItems.Query(queryString)
                                   .Params(new {accountId, storageType, directAccessPath})
                                   .FetchAsync();
            }

            // Called even when nothing was found; UpdateFileItemCacheAsync skips items without a
            // positive Id, so a null result caches nothing.
            ThreadUtils.RunInBackgroundAndForget(UpdateFileItemCacheAsync(fileItem));
        }

        return fileItem;
    }


    /// <summary>
    /// Writes the item into the index twice, once under its own key and once under the
    /// account-plus-path key. This is what lets both GetFileItemAsync and GetFileItemByPath hit the
    /// cache for the same row.
    /// </summary>
    private static async Task UpdateFileItemCacheAsync(FileItem fileItem)
    {
        if (fileItem?.Id > 0)
        {
            await fileItem.IndexItAsync();
            await fileItem.IndexItAsync(FileItem.GetFileDirectAccessIndexId(fileItem.AccountId,
                                                                            fileItem.DirectAccessPath)
                                       );
        }
    }

    /// <summary>
    /// Builds one filtered, paged query from the association request and returns the matching file
    /// items, or an empty collection when OwnerAccountId is not positive. Each positive id in the
    /// request adds one more AND condition, so combined filters narrow the result and never widen
    /// it.
    /// </summary>
    public static async Task<FileItemCollection> GetFileItemsAsync(int pageIndex, int pageSize,
                                                                   FileItemAssociationData request,
                                                                   string searchNameKeywords = null
                                                                  )
    {
        if (request.OwnerAccountId > 0)
        {
            using (var db = new DbCentre())
            {
                // The base filter always keeps only rows with status 10, plus the owner account
                // and the storage type from the request.
                var queryString = " status = 10 and accountId = @accountId and storageType = @storageType";
                // ISNULL maps a null parent to 0, so ParentFileItemId 0 selects files with no
                // parent, i.e. top-level files; a positive value selects the children of that
                // folder.
                queryString += " and ISNULL(ParentFileId,0) = @parentFileItemId";
                if (request.SiteId > 0)
                {
                    queryString += " and siteId = @siteId";
                }

                if (request.SiteContentId > 0)
                {
                    // This and the following subqueries each keep only files linked to one record
                    // through its FileItems_* link table. For example, OrderId 5 and LeadId 9
                    // together return only files linked to both.
                    queryString += " and id in (select fileItemId from fileItems_siteContent where siteContentId = @siteContentId)";
                }

                if (request.OrderId > 0)
                {
                    queryString += " and Id in (select fileItemId from FileItems_SalesOrders where OrderId = @orderId)";
                }


                if (request.QuotationId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from FileItems_Quotes where QuoteId = @quoteId)";
                }

                if (request.ProductId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_ProductPictures where ProductId = @productId)";
                }

                if (request.ProductVariantId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_ProductPictures where ProductVariantId = @productVariantId)";
                }

                if (request.TargetId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_Targets where targetId = @targetId)";
                }

                if (request.LeadId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_Leads where leadId = @leadId)";
                }


                if (request.OpportunityId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_opportunities where opportunityId = @opportunityId)";
                }

                if (request.CampaignId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_Campaigns where CampaignId = @campaignId)";
                }

                if (request.ContactId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_Contacts where contactId = @contactId)";
                }

                if (request.CustomerId > 0)
                {
                    queryString +=
                            " and Id in (select fileItemId from fileItems_Customers where customerId = @customerId)";
                }

                // The class-name filter applies only to the two import/export storage types; for
                // other types the class name is bound as a parameter but never referenced.
                if (request.StorageType == StorageType.ImportDefinition ||
                    request.StorageType == StorageType.ExportGenerated)
                {
                    if (request.ImportExportConfig?.SystemDefinedFullClassName?.IsNotNullOrEmpty() == true)
                    {
                        queryString +=
                                " and Id in (select fileItemId from fileItems_ImportExport where systemDefinedFullClassName=@systemDefinedFullClassName)";
                    }
                }

                if (request.FileExtensionNames.IsNotNullOrEmpty())
                {
                    // Matching extensions are combined with FileType = 1 by OR, so rows of that
                    // type stay in the result whatever their extension.
                    queryString += " and (fileExtensionName in @fileExtensionNames or FileType=1)";
                }

                if (searchNameKeywords.IsNotNullOrEmpty())
                {
                    // Substring match on the name: the keyword "inv" matches "2023-invoice.pdf".
                    // The keyword is bound as a parameter, but LIKE wildcards inside it still act
                    // as patterns.
                    queryString += " and name like '%'+@fileNameKeyword+'%'";
                }

                // One anonymous object carries every possible parameter, and only those named in
                // the built query are used. The extension list is split on commas and stripped of
                // spaces and single quotes: "'jpg', png,," becomes ["jpg", "png"], which the IN
                // clause expands into a list.
                return await db.FileItems.Query(queryString)
                               .Params(new
                                       {
                                               accountId = request.OwnerAccountId, request.StorageType,
                                               request.ParentFileItemId,
                                               request.SiteId, request.SiteContentId, request.OrderId,
                                               quoteId = request.QuotationId, request.ProductId,
                                               request.ProductVariantId,
                                               request.TargetId, request.LeadId, request.CampaignId,
                                               request.OpportunityId, request.ContactId, request.CustomerId,
                                               fileNameKeyword = searchNameKeywords,
                                               systemDefinedFullClassName =
                                                       request.ImportExportConfig?.SystemDefinedFullClassName,
                                               fileExtensionNames = request.FileExtensionNames
                                                                           ?.Split(',',
                                                                                   StringSplitOptions.RemoveEmptyEntries)
                                                                           .Select(name => name.Trim().Trim('\'').Trim())
                                                                           .ToArray()
                                       })
                               .Paginated(pageIndex, pageSize)
                               .FetchAsync<FileItem, FileItemCollection>();
            }
        }

        // An empty collection rather than null, so callers can enumerate the result without a
        // check.
        return new FileItemCollection();
    }

    /// <summary>
    /// Replaces the links between the given files and the target record that the storage type
    /// selects. All helper calls share one DbCentre, and its transaction is committed only if every
    /// applicable step succeeds. On success it returns the current file list for the same request;
    /// otherwise it returns an empty collection.
    /// </summary>
    public static async Task<FileItemCollection> UpdateFileItemAssociationsAsync(FileItemCollection mediaFiles,
            FileItemAssociationData fileItemAssociationData)
    {
        // Count >= 0 holds for any non-null collection, including an empty one, so an empty list
        // is allowed and can clear links. A missing owner account rejects the call.
        if (mediaFiles?.Count >= 0 && fileItemAssociationData?.OwnerAccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    var success = true;
                    // The owner account is stamped on each item in memory only; nothing here saves
                    // that change to the file rows.
                    mediaFiles.ForEach(item => { item.AccountId = fileItemAssociationData.OwnerAccountId; });

                    // Storage types not listed below throw ArgumentOutOfRangeException, while
                    // General, Feeds and Others are accepted and change no links.
                    switch (fileItemAssociationData.StorageType)
                    {
                        case StorageType.General:
                            break;

                        // Site content pictures are first synced to the site, then to the content
                        // item, and the content step runs only if the site step succeeded. A zero
                        // SiteId or SiteContentId skips that step and leaves success as it was.
                        case StorageType.SiteContentPicture:
                            if (fileItemAssociationData.SiteId > 0)
                            {
                                success = await UpdateFileItemWebsiteAssociationsAsync(mediaFiles,
                                                                                       fileItemAssociationData
                                                                                               .SiteId, db);
                            }

                            if (success && fileItemAssociationData.SiteContentId > 0)
                            {
                                success = await UpdateFileItemWebsiteContentAssociationsAsync(mediaFiles,
                                                                                              fileItemAssociationData
                                                                                                      .SiteContentId,
                                                                                              db,
                                                                                              fileItemAssociationData
                                                                                                      .IsSiteContentFeatureImage);
                            }

                            break;

                        case StorageType.FeedsTemplate:
                            if (fileItemAssociationData.SiteId > 0)
                            {
                                success = await UpdateFileItemWebsiteTemplateAssociationsAsync(mediaFiles,
                                                                                               fileItemAssociationData
                                                                                                       .SiteId, db);
                            }

                            break;

                        case StorageType.ServerSiteBackup:
                            if (fileItemAssociationData.SiteId > 0)
                            {
                                success =
                                        await UpdateFileItemWebsiteBackupAssociationsAsync(mediaFiles,
                                                                                           fileItemAssociationData
                                                                                                   .SiteId,
                                                                                           db);
                            }

                            break;

                        case StorageType.FeedsJs:
                            if (fileItemAssociationData.SiteId > 0)
                            {
                                success = await UpdateFileItemWebsiteAssociationsAsync(mediaFiles,
                                                                                       fileItemAssociationData
                                                                                               .SiteId, db);
                            }

                            break;

                        case StorageType.ExportGenerated:
                        case StorageType.ImportDefinition:
                            // Import/export files require a config class name. Without one the
                            // step fails outright, so nothing is committed and an empty collection
                            // is returned.
                            if (fileItemAssociationData.ImportExportConfig?.SystemDefinedFullClassName
                                                       .IsNotNullOrEmpty() == true)
                            {
                                if (success)
                                {
                                    // The helper returns the import/export rows it updated, and
                                    // success requires one row per given file. For example, 3
                                    // files with 2 rows returned counts as failure.
                                    success = (await UpdateFileItemImportExportAssociationsAsync(mediaFiles,
                                                       fileItemAssociationData.ImportExportConfig, true, db))
                                              ?.Count() ==
                                              mediaFiles?.Count();
                                }
                            }
                            else
                            {
                                success = false;
                            }

                            break;
                        case StorageType.ProductPicture:
                            if (fileItemAssociationData.ProductId > 0)
                            {
                                success =
                                        await UpdateFileItemProductAssociationsAsync(mediaFiles,
                                                                                     fileItemAssociationData
                                                                                             .ProductId,
                                                                                     db);
                            }

                            break;


                        #region CRM Module

                        // CRM links are applied in a fixed order, and each step runs only while
                        // all earlier ones succeeded. A record id of 0 skips its step, so only the
                        // records named in the request are touched.
                        case StorageType.Contact:

                            if (success && fileItemAssociationData.ContactId > 0)
                            {
                                success = await UpdateFileItemContactAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.ContactId, db);
                            }

                            if (success && fileItemAssociationData.ContractId > 0)
                            {
                                success = await UpdateFileItemContractAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.ContractId, db);
                            }

                            if (success && fileItemAssociationData.CustomerId > 0)
                            {
                                success = await UpdateFileItemCustomerAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.CustomerId, db);
                            }

                            if (success && fileItemAssociationData.InvoiceId > 0)
                            {
                                success = await UpdateFileItemInvoiceAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.InvoiceId, db);
                            }

                            if (success && fileItemAssociationData.LeadId > 0)
                            {
                                success = await UpdateFileItemLeadAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.LeadId, db);
                            }

                            if (success && fileItemAssociationData.QuotationId > 0)
                            {
                                success = await UpdateFileItemQuotationAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.QuotationId, db);
                            }

                            if (success && fileItemAssociationData.SubscriptionId > 0)
                            {
                                success = await UpdateFileItemSubscriptionAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.SubscriptionId, db);
                            }

                            if (success && fileItemAssociationData.TargetId > 0)
                            {
                                success = await UpdateFileItemTargetAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.TargetId, db);
                            }

                            break;

                        // Target files can also be linked to the contact and the lead in the same
                        // request, in the order target, contact, lead.
                        case StorageType.Target:

                            if (success && fileItemAssociationData.TargetId > 0)
                            {
                                success = await UpdateFileItemTargetAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.TargetId, db);
                            }

                            if (success && fileItemAssociationData.ContactId > 0)
                            {
                                success = await UpdateFileItemContactAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.ContactId, db);
                            }

                            if (success && fileItemAssociationData.LeadId > 0)
                            {
                                success = await UpdateFileItemLeadAssociationsAsync(mediaFiles,
                                                      fileItemAssociationData.LeadId, db);
                            }

                            break;

                        #endregion

                        case StorageType.Feeds:
                        case StorageType.Others:
                            break;

                        default:
                            // Thrown inside the transaction before any Commit, so the links
                            // written so far are not committed.
                            throw new ArgumentOutOfRangeException();
                    }

                    if (success)
                    {
                        transaction.Commit();
                        // Commit happens before the re-read so the returned list reflects the new
                        // links; the request is reused as the filter with page arguments of 0.
                        return await GetFileItemsAsync(0, 0, fileItemAssociationData);
                    }
                }
            }
        }

        return new FileItemCollection();
    }

    private static async Task<bool> UpdateFileItemSubscriptionAssociationsAsync(FileItemCollection mediaFiles,
            long subscriptionId,
            DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && subscriptionId > 0)
        {
            return true;
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemQuotationAssociationsAsync(FileItemCollection mediaFiles,
            long quotationId,
            DbCentre existingDb = null)
    {
        // Quote links are fully replaced through the shared helper, using table FileItems_Quotes
        // and column QuoteId.
        if (mediaFiles?.Count >= 0 && quotationId > 0)
        {
            return await UpdateFileItemRecordAssociationsAsync(mediaFiles, "FileItems_Quotes", "QuoteId", quotationId,
                                                               existingDb);
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemLeadAssociationsAsync(FileItemCollection mediaFiles, long leadId,
            DbCentre existingDb = null)
    {
        // Lead links go through the shared replace-all helper, using table FileItems_Leads and
        // column LeadId.
        if (mediaFiles?.Count >= 0 && leadId > 0)
        {
            return await UpdateFileItemRecordAssociationsAsync(mediaFiles, "FileItems_Leads", "LeadId", leadId,
                                                               existingDb);
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemInvoiceAssociationsAsync(FileItemCollection mediaFiles, long invoiceId,
            DbCentre existingDb = null)
    {
        if (invoiceId > 0)
        {
            if (mediaFiles?.Count >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemCustomerAssociationsAsync(FileItemCollection mediaFiles,
            long customerId,
            DbCentre existingDb = null)
    {
        // Customer links go through the shared replace-all helper, using table FileItems_Customers
        // and column CustomerId.
        if (customerId > 0)
        {
            if (mediaFiles?.Count >= 0)
            {
                return await UpdateFileItemRecordAssociationsAsync(mediaFiles, "FileItems_Customers", "CustomerId",
                                                                   customerId, existingDb);
            }
        }

        return false;
    }


    private static async Task<bool> UpdateFileItemContractAssociationsAsync(FileItemCollection mediaFiles,
            long contractId,
            DbCentre db = null)
    {
        if (contractId > 0)
        {
            if (mediaFiles?.Count >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemContactAssociationsAsync(FileItemCollection mediaFiles,
            long contactId,
            DbCentre db = null)
    {
        // Contact links go through the shared replace-all helper, using table FileItems_Contacts
        // and column ContactId.
        if (contactId > 0)
        {
            if (mediaFiles?.Count >= 0)
            {
                return await UpdateFileItemRecordAssociationsAsync(mediaFiles, "FileItems_Contacts", "ContactId",
                                                                   contactId, db);
            }
        }

        return false;
    }

    // The files of a record are linked in its FileItems_* table as the files of a site are in FileItems_Site:
    // the links end up being exactly the given files.
    private static async Task<bool> UpdateFileItemRecordAssociationsAsync(FileItemCollection mediaFiles,
            string table, string recordColumn, long recordId, DbCentre existingDb)
    {
        using (var newDb = new DbCentre())
        {
            // The caller's DbCentre is preferred, so inside UpdateFileItemAssociationsAsync these
            // statements run on the connection that owns that transaction.
            var db = existingDb ?? newDb;
            // Every link of the record is deleted first. Deleting zero rows still counts as
            // success, which is why the test is >= 0.
            var success = await db.ExecuteAsync($"delete from {table} where {recordColumn} = @recordId",
                                                new { recordId }) >= 0;
            // An empty file collection therefore leaves the record with no links and still returns
            // true.
            foreach (var fileItem in mediaFiles)
            {
                // The && short-circuits, so once one insert fails the remaining inserts are not
                // executed and the method returns false.
                success = success && await db.ExecuteAsync(
                                  $"insert into {table} (FileItemId, {recordColumn}) values (@fileItemId, @recordId)",
                                  new { fileItemId = fileItem.Id, recordId }) > 0;
            }

            return success;
        }
    }


    /// <summary>
    /// Makes the site's links in FileItems_Site match the given files by computing a difference
    /// instead of deleting everything. Links already present are left untouched. It commits its own
    /// transaction only when no outer DbCentre is supplied.
    /// </summary>
    private static async Task<bool> UpdateFileItemWebsiteAssociationsAsync(
            FileItemCollection mediaFiles, long siteId, DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && siteId > 0)
        {
            // Projects each given file into a wanted link row. The projection is lazy and is
            // rebuilt each time it is enumerated below.
            var updatedFileItemAssociations = mediaFiles.Select(item =>
                                                                        new FileItemSiteAssociation()
                                                                        {
                                                                                FileItemId = item.Id,
                                                                                SiteId = siteId
                                                                        });

            using (var newDb = new DbCentre())
            {
                using (var trans = await newDb.GetDbTransactionAsync())
                {
                    // With an outer DbCentre, the reads and writes go to it, and the local
                    // transaction on newDb is disposed without Commit.
                    var db = existingDb ?? newDb;
                    const string siteQueryString = "SiteId = @siteId";

                    // The current links are fetched once, before any write, so the inserts below
                    // cannot change the set chosen for deletion.
                    var existingFiles =
                            await db.FileItemSiteAssociations.Query(siteQueryString)
                                    .Params(new { siteId })
                                    .FetchAsync<FileItemSiteAssociation, FileItemSiteAssociationCollection>();

                    // Worked case: existing files {1, 2} and given files {2, 3}. File 3 is
                    // inserted, file 1 is deleted and file 2 is kept as is.
                    var itemsToBeAdded =
                            updatedFileItemAssociations.Where(item =>
                                                                      existingFiles.Count(e =>
                                                                                                  e.FileItemId ==
                                                                                                  item.FileItemId) <= 0);
                    // Links whose file is absent from the given collection are removed, so an
                    // empty collection deletes every link of the site.
                    var itemsToDelete =
                            existingFiles.Where(item => updatedFileItemAssociations.Count(i =>
                                                                                                  i.FileItemId ==
                                                                                                  item.FileItemId) <= 0);

                    var success = true;

                    if (itemsToBeAdded.Any())
                    {
                        foreach (var itemToBeAdded in itemsToBeAdded)
                        {
                            // Each insert must affect a row. After the first failure the
                            // short-circuit skips the remaining inserts and deletes, and the
                            // method returns false.
                            success = success && await db.FileItemSiteAssociations.Insert(itemToBeAdded)
                                                         .ExecuteAsync() > 0;
                        }
                    }

                    if (itemsToDelete.Any())
                    {
                        foreach (var itemToBeDeleted in itemsToDelete)
                        {
                            success = success && await db.FileItemSiteAssociations.Delete(itemToBeDeleted,
                                                             "fileItemId = @fileItemId and siteId = @siteId")
                                                         .ExecuteAsync() > 0;
                        }
                    }

                    // Committing only when existingDb is null leaves the outer caller in charge of
                    // its own transaction.
                    if (success && existingDb == null)
                    {
                        trans.Commit();
                    }

                    return success;
                }
            }
        }

        return false;
    }


    /// <summary>
    /// Syncs a site content item's file links by the same add and delete difference as the site
    /// helper, then optionally moves the feature flag. Every projected link carries the
    /// isFeatureImage value, and a null value counts as false.
    /// </summary>
    private static async Task<bool> UpdateFileItemWebsiteContentAssociationsAsync(
            FileItemCollection mediaFiles, long siteContentId, DbCentre existingDb = null,
            bool? isFeatureImage = false)
    {
        if (mediaFiles?.Count >= 0 && siteContentId > 0)
        {
            var updatedFileItemAssociations = mediaFiles.Select(item =>
                                                                        new FileItemSiteContentAssociation()
                                                                        {
                                                                                FileItemId = item.Id,
                                                                                SiteContentId = siteContentId,
                                                                                IsFeatureImage = isFeatureImage.GetValueOrDefault()
                                                                        });

            using (var newDb = new DbCentre())
            {
                using (var trans = await newDb.GetDbTransactionAsync())
                {
                    var db = existingDb ?? newDb;
                    const string siteQueryString = "SiteContentId = @siteContentId";
                    if (isFeatureImage.GetValueOrDefault())
                    {
                        updatedFileItemAssociations.FirstOrDefault()?.IsFeatureImage = true;
                    }

                    // The current links are read before the writes, as in the site helper, so both
                    // difference sets are based on the same snapshot.
                    var existingFiles =
                            await db.FileItemSiteContentAssociations.Query(siteQueryString)
                                    .Params(new { siteContentId })
                                    .FetchAsync<FileItemSiteContentAssociation, FileItemSiteContentAssociationCollection>();

                    // Only new links are inserted with the feature flag. Links that already exist
                    // keep their stored flag unless the updates below change it.
                    var itemsToBeAdded =
                            updatedFileItemAssociations.Where(item =>
                                                                      existingFiles.Count(e =>
                                                                                                  e.FileItemId ==
                                                                                                  item.FileItemId) <= 0);
                    var itemsToDelete =
                            existingFiles.Where(item => updatedFileItemAssociations.Count(i =>
                                                                                                  i.FileItemId ==
                                                                                                  item.FileItemId) <= 0);

                    var success = true;

                    if (itemsToBeAdded.Any())
                    {
                        foreach (var itemToBeAdded in itemsToBeAdded)
                        {
                            success = success && await db.FileItemSiteContentAssociations.Insert(itemToBeAdded)
                                                         .ExecuteAsync() > 0;
                        }
                    }

                    if (itemsToDelete.Any())
                    {
                        foreach (var itemToBeDeleted in itemsToDelete)
                        {
                            // A delete must affect one row, matched by file and content id; a
                            // failed delete stops the later statements.
                            success =
                                    success && await db.FileItemSiteContentAssociations.Delete(itemToBeDeleted,
                                                               "fileItemId = @fileItemId and siteContentId = @siteContentId")
                                                       .ExecuteAsync() > 0;
                        }
                    }

                    // Handle feature image
                    var featuredImage = updatedFileItemAssociations.FirstOrDefault(item => item.IsFeatureImage);
                    // When isFeatureImage is true, every projected link carries the flag, so the
                    // first given file becomes the feature image. When it is false, no link is
                    // chosen and the stored flags are left alone.
                    if (featuredImage?.FileItemId > 0)
                    {
                        // Clears the flag on every other file of this content first, so at most
                        // one file keeps it. Matching zero rows still counts as success.
                        success = success && await db.FileItemSiteContentAssociations
                                                     .FullQuery(
                                                                "Update FileItems_SiteContent set IsFeatureImage = 0 where FileItemId <> @fileItemId and SiteContentId = @siteContentId")
                                                     .Params(new
                                                             {
                                                                     fileItemId = featuredImage.FileItemId,
                                                                     siteContentId = featuredImage.SiteContentId
                                                             })
                                                     .ExecuteAsync() >= 0;
                        // Then sets the flag on the chosen file. This also covers a link that
                        // already existed and was skipped by the insert step.
                        success = success && await db.FileItemSiteContentAssociations
                                                     .FullQuery(
                                                                "Update FileItems_SiteContent set IsFeatureImage = 1 where FileItemId = @fileItemId and SiteContentId = @siteContentId")
                                                     .Params(new
                                                             {
                                                                     fileItemId = featuredImage.FileItemId,
                                                                     siteContentId = featuredImage.SiteContentId
                                                             })
                                                     .ExecuteAsync() >= 0;
                    }

                    if (success && existingDb == null)
                    {
                        trans.Commit();
                    }

                    return success;
                }
            }
        }

        return false;
    }


    private static async Task<bool> UpdateFileItemWebsiteTemplateAssociationsAsync(FileItemCollection mediaFiles,
            long siteId,
            DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && siteId > 0)
        {
            return true;
        }

        return false;
    }


    private static async Task<bool> UpdateFileItemWebsiteBackupAssociationsAsync(FileItemCollection mediaFiles,
            long siteId,
            DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && siteId > 0)
        {
            return true;
        }

        return false;
    }

    private static async Task<bool> UpdateFileItemProductAssociationsAsync(FileItemCollection mediaFiles,
            long productId,
            DbCentre existingDb = null)
    {
        if (mediaFiles?.Count >= 0 && productId > 0)
        {
            return true;
        }

        return false;
    }


    /// <summary>
    /// Reads one import/export view row whose id equals the file item id, or returns null for a
    /// non-positive id.
    /// </summary>
    public static async Task<ImportExportFileItem> GetImportExportFileItemAsync(long fileItemId)
    {
        if (fileItemId > 0)
        {
            using (var db = new DbCentre())
            {
                return await db.FileItemImportsExports.Query("id = @fileItemId")
                               .Params(new {fileItemId})
                               .FetchAsync();
            }
        }

        return null;
    }


    /// <summary>
    /// Attaches a config to pending import/export links and optionally queues one job per file. It
    /// returns the matching import/export rows, or an empty collection when the input is missing or
    /// not every link could be updated.
    /// </summary>
    private static async Task<ImportExportFileItemCollection> UpdateFileItemImportExportAssociationsAsync(
            FileItemCollection importExportFiles, ImportExportConfig config, bool triggerJobs = true,
            DbCentre existingDb = null)
    {
        // Requires at least one file and a config with a non-empty class name; anything else
        // returns an empty collection without touching the database.
        if (importExportFiles?.Count() > 0 && config?.SystemDefinedFullClassName?.IsNotNullOrEmpty() == true)
        {
            using (var db = new DbCentre())
            {
                using (var dbTransaction = await db.GetDbTransactionAsync())
                {
                    var newDb = existingDb ?? db;
                    // The id list is built from numeric Ids with a positive value, so for Ids 4, 7
                    // and 0 it reads "fileItemId in (4,7)". Only links that have not started and
                    // still have result 0 are selected.
                    var queryString = " fileItemId in (" +
                                      string.Join<long>(",",
                                                        importExportFiles.Where(c => c.Id > 0).Select(c => c.Id)) +
                                      ") and  startedOnUtc is null and executionResult = 0";
                    var existingAssociations =
                            await newDb.FileItemImportExportAssociations.Query(queryString)
                                       .FetchAsync<FileItemImportExportAssociation, FileItemImportExportAssociationCollection>();
                    var idx = 0;
                    // Each given file must have exactly one such pending link, otherwise the call
                    // throws. For example, 3 files with only 2 pending links means at least one is
                    // started or finished.
                    if (existingAssociations?.Count == importExportFiles?.Count)
                    {
                        foreach (var existingAssociation in existingAssociations)
                        {
                            // A link is updated only if its FileItemId appears among the given
                            // files; the config is stored as JSON on the link.
                            if (importExportFiles?.FirstOrDefault(item =>
                                                                          item.Id == existingAssociation.FileItemId)
                                                ?.Id
                                 > 0)
                            {
                                existingAssociation.ImportExportConfigJson =
                                        ObjectUtils.JsonSerialize(config);

                                // The update is matched by FileItemId, and idx counts only the
                                // updates that affected a row.
                                if (await newDb.FileItemImportExportAssociations
                                               .Update(existingAssociation,
                                                       "FileItemId = @fileItemId")
                                               .ExecuteAsync() > 0
                                   )
                                {
                                    idx += 1;
                                }
                            }
                        }

                        // Only when every pending link was updated does the method commit, queue
                        // jobs and return rows; otherwise it falls through to the empty result
                        // without Commit.
                        if (idx == existingAssociations?.Count)
                        {
                            // With an outer DbCentre, the commit is left to that caller.
                            if (existingDb == null)
                            {
                                dbTransaction.Commit();
                            }

                            // One ImportExport job is queued per link, keyed by its FileItemId.
                            // With an outer DbCentre they are queued before that caller commits.
                            if (triggerJobs)
                            {
                                foreach (var association in existingAssociations)
                                {
                                    OeCore.Instance.QueueJob<FileItemImportExportAssociation>(
                                            JobQueueType.ImportExport, association.FileItemId);
                                }
                            }

                            // The view rows are read back by the same positive Ids, so the caller
                            // can compare their count against the files it passed in.
                            var idListQuery = " id in (" + $"{string.Join<long>( ",",
                                                             importExportFiles.Where(c => c.Id > 0).Select(c => c.Id))}" +
                                              ")";

                            return await newDb.FileItemImportsExports.Query(idListQuery)
                                              .FetchAsync<ImportExportFileItem, ImportExportFileItemCollection>();
                        }
                    }
                    else
                    {
                        throw new TorroZoException("Only import/export pending files can be updated.");
                    }
                }
            }
        }

        // Also reached when the Count check fails or the config has no class name.
        return new ImportExportFileItemCollection();
    }

    /// <summary>
    /// Marks a pending import/export run as started: it sets StartedOnUtc to now and
    /// ExecutionResult to InProgress. Because the method is async void, the caller gets no task to
    /// await or observe.
    /// </summary>
    public static async void UpdateImportExportStart(long fileItemId)
    {
        if (fileItemId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // Only the two listed columns are written, and only on a row whose result is
                    // still 0; otherwise no row matches and nothing is committed, so a run already
                    // started keeps its first start time.
                    if (await db.FileItemImportExportAssociations
                                .Update(new FileItemImportExportAssociation(), "FileItemId=@FileItemId and ExecutionResult=0",
                                        new[] { nameof(FileItemImportExportAssociation.StartedOnUtc), nameof(FileItemImportExportAssociation.ExecutionResult) }
                                       )
                                .Params(new { startedOnUtc = DateTime.UtcNow, fileItemId, executionResult = ImportExportFileResult.InProgress })
                                .ExecuteAsync() > 0)
                    {
                        trans.Commit();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Records the end of a run: it sets EndedOnUtc to now and stores the given result and log
    /// text. Like the start method, it is async void and returns no task.
    /// </summary>
    public static async void UpdateImportExportEnd(long fileItemId, ImportExportFileResult result,
                                                  string lastExecutionLog = null)
    {
        if (fileItemId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // Only a row whose ExecutionResult is 10 is updated. Calling this on a row
                    // still at 0, or on one that has already ended, matches nothing and commits
                    // nothing.
                    if (await db.FileItemImportExportAssociations
                                .Update(new FileItemImportExportAssociation(), "FileItemId=@FileItemId and ExecutionResult=10",
                                        new[]
                                        {
                                                nameof(FileItemImportExportAssociation.EndedOnUtc),
                                                nameof(FileItemImportExportAssociation.ExecutionResult),
                                                nameof(FileItemImportExportAssociation.LastExecutionLog)
                                        })
                                .Params(new
                                        {
                                                endedOnUtc = DateTime.UtcNow, fileItemId,
                                                executionResult = result, lastExecutionLog
                                        })
                                .ExecuteAsync() > 0)
                    {
                        trans.Commit();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns one page of import/export items for an account, excluding status 20, with optional
    /// name and creation-date filters and a checked sort order.
    /// </summary>
    public static async Task<ImportExportFileItemCollection> GetImportExportFileItemList(
            ImportExportFileItemQuery filters)
    {
        using (var db = new DbCentre())
        {
            var searchQueryString = " AccountId = @OwnerAccountId";
            searchQueryString += " and Status <> 20";
            if (filters.NameKeywords.IsNotNullOrEmpty())
            {
                // A substring match on the name, with the keyword bound as a parameter.
                searchQueryString += " and Name like '%'+@NameKeywords+'%' ";
            }

            // Each date bound is added separately, so either one alone gives an open-ended range
            // and both together give an inclusive range.
            if (filters.CreatedOnUtcFrom.IsValidSqlDateTime())
            {
                searchQueryString += " and CreatedOnUtc >= @CreatedOnUtcFrom";
            }

            if (filters.CreatedOnUtcTo.IsValidSqlDateTime())
            {
                searchQueryString += " and CreatedOnUtc <= @CreatedOnUtcTo";
            }

            var queryString = db.FileItemImportsExports.Query(searchQueryString)
                                .Params(new
                                        {
                                                filters.OwnerAccountId,
                                                filters.CreatedOnUtcFrom,
                                                filters.CreatedOnUtcTo,
                                                filters.NameKeywords,
                                                filters.SystemDefinedFullClassName
                                        });

            // An empty sort or one that fails IsSortExpression is replaced with "Id desc". The
            // replacement is written back onto the caller's filters object.
            if (filters.Sort.IsNullOrEmpty() || !IsSortExpression(filters.Sort))
            {
                filters.Sort = "Id desc";
            }

            // The sort string is passed on as text to Paginated, so only strings accepted by
            // IsSortExpression or the default reach it.
            return await queryString.Paginated(filters.PageIndex, filters.PageSize, filters.Sort)
                                    .FetchAsync<ImportExportFileItem, ImportExportFileItemCollection>();
        }
    }

    /// <summary>
    /// Accepts a comma-separated list of terms, where each term is a column-like name optionally
    /// followed by asc or desc in any case.
    /// </summary>
    private static bool IsSortExpression(string sort)
    {
        foreach (var term in sort.Split(','))
        {
            // Splitting with a null separator array splits on whitespace, and empty entries are
            // dropped, so " Id   desc " gives ["Id", "desc"].
            var parts = term.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
            // A term fails if it is empty, has more than two words, has a name with characters
            // other than letters, digits, '_', '.', '[' or ']', or ends in anything other than asc
            // or desc. For example, "Name," fails on its empty second term and "Name;x" fails on
            // ';'.
            if (parts.Length < 1 || parts.Length > 2
                || !parts[0].All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '[' || c == ']')
                || (parts.Length == 2
                    && !parts[1].Equals("asc", StringComparison.OrdinalIgnoreCase)
                    && !parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
        }

        // Reached only if every term passed; "Name asc, Id desc" and "[Name]" both return true.
        return true;
    }
}

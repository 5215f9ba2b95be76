/*
 * Reads and writes site content records: a filtered, paged search, create, single fetch, update,
 * and status change. Each write opens a DbCentre and a transaction, and commits only when every
 * step reports success. After committing, it queues a SiteContent_Update job for the content id.
 * Create and update return the row re-read through GetContentAsync with skipCache true, so callers
 * get the stored state rather than an index entry. Deleting is a status change to Deleted, which
 * also removes the content's OSiteRoutes rows in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sites;

public class OSiteContentCommand
{
    /// <summary>
    /// The WHERE clause grows one fixed fragment per filter that is set, while every caller value
    /// goes in through named parameters. The pageIndex, pageSize and chosen sort order are handed
    /// to Paginated.
    /// </summary>
    public static async Task<OSiteContentCollection> GetContentsAsync(int pageIndex, int pageSize, long siteId, string nameKeywords, OSiteContentType? siteContentType,
                                                                                                        long siteContentCategoryId
                                                                    , EntityStatus? entityStatus, string sort
                                                                    , long languageId = 0
                                                                    , OSiteContentVersionType versionType = OSiteContentVersionType.None
                                                                    , bool skipCache = false)
    {
        using var db = new DbCentre();
        var where = "";
        where = entityStatus.HasValue ? " status = @EntityStatus" :  " status in (10,30)" ;
        if (siteId > 0) where += " and SiteId=@SiteId"; 
        // The keyword is matched as a substring of either name or bodycontent.
        if (nameKeywords.IsNotNullOrEmpty()) where += " and (name like '%'+@NameKeywords+'%' or bodycontent like '%'+@NameKeywords+'%' )";
        if (siteContentType.HasValue) where += $" and SiteContentType = @SiteContentType";

        // A category id matches content linked to any category that the flattened hierarchy view
        // lists with that id as parentId.
        if (siteContentCategoryId > 0)
            where +=
                $" and Id in (Select EntityId from EntityCategories_SiteContent WHERE EntityCategoryId in (SELECT f.Id FROM vw_FlattenedEntityCategoryHierarchy f where f.parentId = @SiteContentCategoryId))";
        // A languageId of 0 selects rows with no language or whose language equals their default
        // language.
        if (languageId > 0)
            where += $" and languageId = @languageId";
        else
            where += " and (languageId is null or languageId = defaultLanguageId)";
        if (versionType != OSiteContentVersionType.None)
            where += $" and versionType = @versionType";
        var sortOrder = "sortOrder asc";
        // Keys are compared in lower case, so "Name_ASC" gives "name asc, sortOrder asc". An empty
        // or unknown key falls to the default "sortOrder asc, createdOnUtc desc".
        switch (sort.GetStringValueOrEmpty(true).ToLower())
        {
            case "name_asc":
                sortOrder = "name asc, sortOrder asc";
                break;
            case "createdonutc_asc":
                sortOrder = "createdOnUtc asc, sortOrder asc";
                break;
            case "createdonutc_desc":
                sortOrder = "createdOnUtc desc, sortOrder asc";
                break;
            case "updatedonutc_asc":
                sortOrder = "updatedOnUtc asc, sortOrder asc";
                break;
            case "updatedonutc_desc":
                sortOrder = "updatedOnUtc desc, sortOrder asc";
                break;
            default:
                sortOrder = "sortOrder asc, createdOnUtc desc";
                break;
        }

        return await db.OSiteContents.Query<OSiteContent>(where)
                       .Params(new
                       {
                           SiteId = siteId,
                           EntityStatus = entityStatus,
                           NameKeywords = nameKeywords,
                           SiteContentType = siteContentType,
                           SiteContentCategoryId = siteContentCategoryId,
                           LanguageId = languageId,
                           VersionType = versionType
                       })
                       .Paginated(pageIndex, pageSize, sortOrder)
                       .FetchAsync<OSiteContent, OSiteContentCollection>();
    }
     
    public static async Task<OSiteContent> CreateContentAsync(OSiteContent content)
    {
        // Content without an author, site or name returns null before any database work.
        if (content?.AuthorUserId > 0 && content.SiteId > 0 && content.Name.IsNotNullOrEmpty())
        {
            // Any status other than Active, such as Deleted, is stored as Pending.
            if (content.Status != EntityStatus.Active) content.Status = EntityStatus.Pending;
            // A caller-supplied creation time is kept only when it is a valid SQL datetime;
            // otherwise it becomes now.
            if (!content.CreatedOnUtc.IsValidSqlDateTime())
                content.CreatedOnUtc = DateTime.UtcNow;
            content.UpdatedOnUtc = DateTime.UtcNow;

            using (var db = new DbCentre()) 
            {
                using (var transaction = await db.GetDbTransactionAsync()) 
                {
                    // grabKey returns the new identity. It is copied to content.Id before the
                    // version association step uses the content.
                    var newContentId = await db.OSiteContents.Insert(content, grabKey: true).ExecuteInsertAsync();
                    var success = newContentId > 0;
                    content.Id = newContentId;
                    if (success && content.OriginalContentId > 0)
                    {
                        // Finds associations for the same original, version type and language. A
                        // null originalContentId or languageId compares as 0, and a null
                        // versionType matches whatever versionType is requested.
                        var whereCondition = "ISNULL(originalContentId,0) = @originalContentId and ISNULL(versionType,@versionType) = @versionType and ISNULL(languageId,0) = @languageId";
                        var versions = await db.OSiteContentVersionAssociations
                            .Query<OSiteContentVersionAssociation>(whereCondition)
                            .Params(new { content.Id, content.VersionType, content.LanguageId, content.OriginalContentId })
                            .FetchAsync<OSiteContentVersionAssociation, OSiteContentVersionAssociationCollection>();
                        if (versions?.Count > 0)
                        {
                            // The preferred row is the one whose ContentId equals
                            // content.VersionId, then an Active one, then any other. Only that
                            // row's status is brought in line with the new content.
                            var associatedVersion = versions.OrderBy(item => item.ContentId == content.VersionId ? 0 : item.Status == EntityStatus.Active ? 1 : 2).FirstOrDefault();
                            if (associatedVersion.Status != content.Status)
                            {
                                associatedVersion.Status = content.Status;
                                if (success)
                                {
                                    success = await db.OSiteContentVersionAssociations.Update(associatedVersion, "Id = @Id").ExecuteAsync() > 0;
                                }
                            }
                        }
                        else
                        {
                            // With no existing association, a new one links the new content id to
                            // its original, language and version type.
                            var versionAssociation = new OSiteContentVersionAssociation()
                            {
                                Status = content.Status,
                                ContentId = newContentId,
                                OriginalContentId = content.OriginalContentId,
                                LanguageId = content.LanguageId,
                                VersionType = content.VersionType
                            };
                            var assocId = await db.OSiteContentVersionAssociations.Insert(versionAssociation, grabKey: true)
                                .ExecuteInsertAsync();
                            success = success && assocId > 0;
                        }
                    }
                    
                    // Returning here skips Commit, so neither the insert nor the association
                    // change is committed.
                    if (!success) return null;
                    transaction.Commit();
                    // The job is queued only after Commit.
                    OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.SiteContent_Update, content.Id);
                    return await GetContentAsync(newContentId, skipCache: true);
                }
            }
        }

        return null;
    }

    public static async Task<OSiteContent> GetContentAsync(long contentId, long languageId = 0, bool skipCache = false)
    {
        OSiteContent content = null;
        if (contentId > 0)
        {
            // The index key joins id and language, e.g. content 5 in language 0 is "5_0".
            content = skipCache is false
                ? await PlatformIndex.GetFromIndexAsync<OSiteContent>($"{contentId}_{languageId}")
                : null;
            // An index hit is used only when it is the requested row or a translation of it.
            // Otherwise the lookup falls through to the database.
            if (content?.Id == contentId || content?.OriginalContentId == contentId)
            {
                return content;
            }


            using (var db = new DbCentre())
            {
                var where = "Id = @contentId";
                // With a language, this finds the translation row whose OriginalContentId is
                // contentId, or the row itself when it has no original. Example: if row 9 has
                // OriginalContentId 5 and languageId 2, GetContentAsync(5, 2) returns row 9.
                if (languageId > 0) where = $" ISNULL(OriginalContentId, @contentId) = @contentId and languageId = @languageId";
                
                content = await db.OSiteContents.Query<OSiteContent>(where)
                                  .Params(new { contentId, languageId})
                                  .FetchAsync<OSiteContent>();
                // A database read that did not skip the cache queues an update job for the found
                // id.
                if(skipCache is false && content != null)
                    OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.SiteContent_Update, content.Id);
            }
        }

        return content;
    }

    public static async Task<OSiteContent> UpdateContentAsync(OSiteContent content)
    {
        if (content?.Id > 0)
        {
            // Same requirements as create, plus an existing Id; any failed check returns null.
            if (content?.AuthorUserId > 0 && content.SiteId > 0 && content.Name.IsNotNullOrEmpty())
            {
                if (content.Status != EntityStatus.Active) content.Status = EntityStatus.Pending;
                content.UpdatedOnUtc = DateTime.UtcNow;
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // CreatedOnUtc is excluded from the update so the original creation time
                        // is kept. The transaction commits only when at least one row changed.
                        if (await db.OSiteContents.Update(content, "Id = @Id", null, new[] { "CreatedOnUtc" })
                                    .ExecuteAsync() > 0)
                        {
                            transaction.Commit();

                            OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.SiteContent_Update, content.Id);
                            return await GetContentAsync(content.Id, skipCache: true);
                            
                        }
                    }
                }
            }
        }

        return null;
    }

    public static Task<bool> DeleteContentAsync(long contentId)
    {
        return ChangeContentStatusAsync(contentId, EntityStatus.Deleted);
    }

    public static async Task<bool> ChangeContentStatusAsync(long contentId, EntityStatus status)
    {
        // Status None is rejected without touching the database.
        if (contentId > 0 && status != EntityStatus.None)
        {
            using (var db = new DbCentre())
            {
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // The dictionary maps the Status column to the EntityStatus parameter, so only
                    // the status column is written.
                    var success = await db.OSiteContents.Update(new Dictionary<string, string> { { "Status", "EntityStatus" } },
                                             "Id=@ContentId",
                                             new { EntityStatus = status, ContentId = contentId })
                                         .ExecuteAsync() > 0;
                    // Deleted or Suspended content also loses its routes. The ">= 0" test treats
                    // content with no routes as success.
                    if(status == EntityStatus.Deleted || status == EntityStatus.Suspended)
                        success = success && await db.OSiteRoutes.FullQuery(
                            "delete from OSiteRoutes where SiteContentId=@ContentId")
                                                     .Params(new { ContentId = contentId })
                                                     .ExecuteAsync() >= 0;
                    // A false result, for example when no content row has that id, returns false
                    // without committing or queuing a job.
                    if (success)
                    {
                        transaction.Commit();
                        OeCore.Instance.QueueJob<OSiteContent>(JobQueueType.SiteContent_Update, contentId);
                        return true;
                    }
                }
            }
        }

        return false;
    }
}

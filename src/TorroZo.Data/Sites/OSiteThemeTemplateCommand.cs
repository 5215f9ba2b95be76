/*
 * Reads and writes site theme template rows through a DbCentre query builder: an unpaged catalog
 * listing, a paged filtered search, and create, read, update and soft delete. Each method opens
 * its own DbCentre and disposes it when it returns. Writes run inside a transaction that is
 * committed only when the statement reports a new id or an affected row. Create and update return
 * the row re-read by GetTemplateAsync, so callers get stored values rather than the object they
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Sites;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Sites
{
    public class OSiteThemeTemplateCommand
    {
        #region SiteTheme Catalog
        /// <summary>
        /// Returns every template whose status column equals the literal 10, unpaged.
        /// </summary>
        public static async Task<OSiteThemeTemplateCollection> GetPlatformTemplatesAsync(bool skipCache)
        {
            using var db = new DbCentre();
            return await db.OSiteThemeTemplates
                .Query("status = 10")
                .FetchAsync<OSiteThemeTemplate, OSiteThemeTemplateCollection>();
        }

        public static async Task<OSiteThemeTemplateCollection> GetTemplatesAsync(int pageIndex, int pageSize,
            long authorAccountId, long authorContactId,
            EntityStatus? entityStatus,
            string nameKeywords, decimal? priceFrom, decimal? priceTo, long? purchaseCurrencyId,
            long specificForSiteId, bool showSiteSpecificTemplatesOnly = false)
        {
            using var db = new DbCentre();
            // A null or zero status becomes Active, so this search never filters on status 0.
            if (entityStatus == null || entityStatus == 0)
            {
                entityStatus = EntityStatus.Active;
            }

            // Each filter below adds its clause only when its argument is set, so ids of zero or
            // less and null prices or currency are ignored.
            var smSql = " status = @EntityStatus";
            if (authorAccountId > 0)
            {
                smSql += " and authorAccountId=@AuthorAccountId";
            }

            if (authorContactId > 0)
            {
                smSql += " and authorContactId=@AuthorContactId";
            }

            if (nameKeywords.IsNotNullOrEmpty())
            {
                // The keyword is wrapped in wildcards inside SQL, so "blue" matches any name
                // containing it; % or _ in the keyword still act as LIKE wildcards.
                smSql += " and name like '%'+@NameKeywords+'%'";
            }

            if (priceFrom != null)
            {
                smSql += " and purchasePrice>= @PriceFrom";
            }

            if (priceTo != null)
            {
                smSql += " and purchasePrice<=@PriceTo";
            }

            if (purchaseCurrencyId > 0)
            {
                smSql += " and purchaseCurrencyId=@PurchaseCurrencyId";
            }

            if (specificForSiteId > 0)
            {
                // ISNULL turns a NULL specificForSiteId into the requested id, so for site 7
                // shared templates and site 7's templates pass, but site 3's do not.
                smSql += " and (ISNULL(specificForSiteId,@SpecificForSiteId)=@SpecificForSiteId)";
            }

            if (showSiteSpecificTemplatesOnly)
            {
                // With a site id this leaves only that site's own templates; without one it
                // returns templates specific to any site.
                smSql += " and specificForSiteId>0";
            }

            // Every parameter is supplied even when its clause was skipped; paging is applied
            // after all filters.
            var qryString = db.OSiteThemeTemplates
                .Query(smSql)
                .Params(new
                {
                    AuthorAccountId = authorAccountId,
                    AuthorContactId = authorContactId,
                    EntityStatus = entityStatus,
                    NameKeywords = nameKeywords,
                    PriceFrom = priceFrom,
                    PriceTo = priceTo,
                    PurchaseCurrencyId = purchaseCurrencyId,
                    SpecificForSiteId = specificForSiteId,
                })
                .Paginated(pageIndex, pageSize);
            var result = await qryString
                .FetchAsync<OSiteThemeTemplate, OSiteThemeTemplateCollection>();
            return result;
        }


        #endregion

        #region Base CRUD

        public static async Task<OSiteThemeTemplate> CreateTemplateAsync(OSiteThemeTemplate template)
        {
            // The null-conditional checks make a null template fail every test, so the method
            // returns null without touching the database.
            if (template?.AuthorContactId > 0 &&
                template?.AuthorAccountId > 0 &&
                template?.Name.IsNotNullOrEmpty() == true)
            {
                // Status is forced to Active whatever the caller set.
                template.Status = EntityStatus.Active;
                // The caller's creation time is kept only when the helper accepts it as a SQL
                // datetime; otherwise it becomes now.
                if (!template.CreatedOnUtc.IsValidSqlDateTime())
                {
                    template.CreatedOnUtc = DateTime.UtcNow;
                }

                template.UpdatedOnUtc = DateTime.UtcNow;

                using var db = new DbCentre();
                using var transaction = await db.GetDbTransactionAsync();
                var newId = await db.OSiteThemeTemplates
                    .Insert(template)
                    .ExecuteInsertAsync();
                if (newId > 0)
                {
                    transaction.Commit();
                    // The re-read opens a new DbCentre, so it runs only after Commit.
                    return await GetTemplateAsync(newId);
                }
            }

            return null;
        }

        public static async Task<OSiteThemeTemplate> GetTemplateAsync(long templateId)
        {
            // Ids of zero or less return null without a query.
            if (templateId > 0)
            {
                using var db = new DbCentre();
                return await db.OSiteThemeTemplates
                    .Query("Id=@Id")
                    .Params(new {Id = templateId})
                    .FetchAsync<OSiteThemeTemplate>();
            }

            return null;
        }

        public static async Task<OSiteThemeTemplate> UpdateTemplateAsync(OSiteThemeTemplate template)
        {
            if (template?.Id > 0 && template?.AuthorContactId > 0 && template?.AuthorAccountId > 0 &&
                template?.Name.IsNotNullOrEmpty() == true)
            {
                // Forcing Active here means updating a deleted template makes it active again.
                template.Status = EntityStatus.Active;
                template.UpdatedOnUtc = DateTime.UtcNow;

                using var db = new DbCentre();
                using var transaction = await db.GetDbTransactionAsync();
                // The row is matched by Id, and CreatedOnUtc is left out so the stored creation
                // time is kept.
                if (await db.OSiteThemeTemplates
                        .Update(template, "Id=@Id", excludedColumns: new[] {"CreatedOnUtc"})
                        .ExecuteAsync() > 0)
                {
                    transaction.Commit();
                    return await GetTemplateAsync(template.Id);
                }
            }

            return null;
        }

        public static async Task<bool> DeleteTemplateAsync(long templateId)
        {
            if (templateId > 0)
            {
                using var db = new DbCentre();
                using var transactionDb = await db.GetDbTransactionAsync();
                // The dictionary pairs column Status with the name "EntityStatus", the same name
                // as the property carrying Deleted in the parameter object; the row stays in the
                // table.
                var deleteQry = db.OSiteThemeTemplates
                    .Update(new Dictionary<string, string>()
                    {
                        {
                            "Status", nameof(EntityStatus)
                        }
                    }, "Id=@Id", new
                    {
                        EntityStatus = EntityStatus.Deleted,
                        Id = templateId
                    });
                // Returns true only if a row changed; an unknown id leaves the transaction
                // uncommitted and returns false.
                if (await deleteQry.ExecuteAsync() > 0)
                {
                    transactionDb.Commit();
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}

/*
 * Creates, reads, updates, soft-deletes and lists data forms, using PlatformIndex as a read cache
 * in front of the database. A single read tries the index first unless told to skip it, then loads
 * from DbCentre and writes the loaded form back into the index. Create and update commit and then
 * re-read with the cache skipped, which refreshes the index with the stored row. Delete re-indexes
 * the deactivated form itself. A form needs a positive account id, a name and at least one
 * template component before it is written.
 */
using Dapper;
using TorroZo.Common.Forms;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Forms
{
    public class DataFormCommand
    {
        /// <summary>
        /// Every new form is set to Active with a fresh CreatedOnUtc, overriding whatever the
        /// caller supplied.
        /// </summary>
        public static async Task<DataForm?> CreateNewFormAsync(DataForm? form)
        {
            if (form?.AccountId > 0 &&
                form.Name.IsNotNullOrEmpty())
            {
                if (form.FormIoTemplateConfig?.Components != null &&
                    form.FormIoTemplateConfig.Components.Count > 0)
                {
                    form.Status = EntityStatus.Active;
                    form.CreatedOnUtc = DateTime.UtcNow;
                    using (var db = new DbCentre())
                    {
                        using (var transaction = await db.GetDbTransactionAsync())
                        {
                            var formId = await db.DataForms.Insert(form, grabKey: true)
                                .ExecuteInsertAsync();
                            if (formId > 0)
                            {
                                transaction.Commit();
                                // Reading with skipCache set bypasses any index entry and stores
                                // the newly created form in the index.
                                return await GetDataFormAsync(formId, true);
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Answers from the index when the cached item's Id equals formId; otherwise loads from the
        /// database and indexes the result. A missing or mismatched row returns null.
        /// </summary>
        public static async Task<DataForm?> GetDataFormAsync(long formId, bool skipCache = false)
        {
            if (formId > 0)
            {
                if (!skipCache)
                {
                    var indexed = await PlatformIndex.GetFromIndexAsync<DataForm?>(formId);
                    if (indexed != null && indexed.Id == formId)
                    {
                        return indexed;
                    }
                }

                using var db = new DbCentre();
                var fetched = await db.DataForms.Query("Id = @formId")
                    .Params(new { formId })
                    .FetchAsync();
                if (fetched?.Id == formId)
                {
                    await PlatformIndex.IndexItAsync(fetched);
                    return fetched;
                }
            }

            return null;
        }

        public static async Task<DataForm?> UpdateDataFormAsync(DataForm? form)
        {
            if (form?.Id > 0 && form.AccountId > 0 &&
                form.Name.IsNotNullOrEmpty())
            {
                if (form.FormIoTemplateConfig?.Components != null &&
                    form.FormIoTemplateConfig.Components.Count > 0)
                {
                    using (var db = new DbCentre())
                    {
                        using (var transaction = await db.GetDbTransactionAsync())
                        {
                            // CreatedOnUtc is excluded, so the stored creation time is kept. When
                            // no row matches, the method returns null before Commit.
                            var affected = await db.DataForms.Update(form, "Id = @Id",
                                    excludedColumns: new[] { nameof(DataForm.CreatedOnUtc) })
                                .ExecuteAsync();
                            if (affected <= 0)
                            {
                                return null;
                            }
                            transaction.Commit();
                            return await GetDataFormAsync(form.Id, true);
                        }
                    }
                }
            }

            return null;
        }

        public static async Task<bool> DeleteDataFormAsync(long formId)
        {
            if (formId > 0)
            {
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // The form may come from the index here. It is then written back whole
                        // with Status set to Deactivated, and after Commit the index copy is
                        // replaced so that cached reads see the deactivated form.
                        var form = await GetDataFormAsync(formId);
                        if (form?.Id == formId)
                        {
                            form.Status = EntityStatus.Deactivated;
                            var affected = await db.DataForms.Update(form, "Id = @Id")
                                .ExecuteAsync();
                            if (affected > 0)
                            {
                                transaction.Commit();
                                await PlatformIndex.IndexItAsync<DataForm>(form);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Requires pageIndex of zero or more and a positive accountId. Without an explicit status,
        /// only rows with status 10 are listed. nameKeywords matches any name that contains it.
        /// Results come newest first, and a null result becomes an empty collection.
        /// </summary>
        public static async Task<DataFormCollection> GetDataFormsAsync(int pageIndex, int pageSize, long accountId,
            EntityStatus? status = null, string? nameKeywords = null)
        {
            if (pageIndex >= 0 && accountId > 0)
            {
                using (var db = new DbCentre())
                {
                    var whereClause = "accountId = @accountId";

                    if (status.HasValue)
                    {
                        whereClause += "  and status = @status";
                    }
                    else
                    {
                        whereClause += " and status = 10";
                    }

                    if (nameKeywords.IsNotNullOrEmpty())
                    {
                        whereClause += "  and name like '%'+@nameKeywords+'%'";
                    }

                    var result = await db.DataForms.Query(whereClause)
                        .Params(new { accountId, status, nameKeywords })
                        .Paginated(pageIndex, pageSize, "createdOnUtc desc")
                        .FetchAsync<DataForm, DataFormCollection>();
                    return result ?? new DataFormCollection();
                }
            }

            return new DataFormCollection();
        }
    }
}

/*
 * Handles records stored against a data form: create, fetch, update, soft delete and paged listing
 * by form. A single fetch checks PlatformIndex first unless told to skip it, falls back to
 * DbCentre and indexes what it loads. Each write commits before re-reading with the cache skipped,
 * so the index then holds the stored row. Delete marks the record Deactivated instead of removing
 * it. On input only FormId, plus Id for updates, is checked.
 */
using Dapper;
using TorroZo.Common.Forms;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Forms
{
    public static class DataFormRecordCommand
    {
        /// <summary>
        /// A valid CreatedOnUtc from the caller is kept and only one that DateTimeUtils rejects is
        /// replaced; Status is left as given.
        /// </summary>
        public static async Task<DataFormRecord?> CreateNewFormRecordAsync(DataFormRecord? dfRecord)
        {
            if (dfRecord?.FormId > 0)
            {
                if (!DateTimeUtils.IsValidSqlDateTime(dfRecord.CreatedOnUtc))
                {
                    dfRecord.CreatedOnUtc = DateTime.UtcNow;
                }

                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        var recordId = await db.DataFormRecords.Insert(dfRecord, grabKey: true)
                            .ExecuteInsertAsync();
                        if (recordId > 0)
                        {
                            transaction.Commit();
                            return await GetFormRecordAsync(recordId, true);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the indexed record when its Id equals recordId; otherwise loads from the
        /// database and indexes the result. A missing row gives null.
        /// </summary>
        public static async Task<DataFormRecord?> GetFormRecordAsync(long recordId, bool skipCache = false)
        {
            if (recordId > 0)
            {
                if (!skipCache)
                {
                    var indexed = await PlatformIndex.GetFromIndexAsync<DataFormRecord?>(recordId);
                    if (indexed != null && indexed.Id == recordId)
                    {
                        return indexed;
                    }
                }

                using var db = new DbCentre();
                var fetched = await db.DataFormRecords.Query("Id = @recordId")
                    .Params(new { recordId })
                    .FetchAsync<DataFormRecord>();

                if (fetched?.Id == recordId)
                {
                    await PlatformIndex.IndexItAsync(fetched);
                    return fetched;
                }
            }

            return null;
        }

        public static async Task<DataFormRecord?> UpdateFormRecordAsync(DataFormRecord? dfRecord)
        {
            // Requires both Id and FormId. If no row is affected, Commit is skipped and null is
            // returned.
            if (dfRecord?.Id > 0 && dfRecord.FormId > 0)
            {
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        var affected = await db.DataFormRecords.Update(dfRecord, "Id = @Id")
                            .ExecuteAsync();
                        if (affected > 0)
                        {
                            transaction.Commit();
                            return await GetFormRecordAsync(dfRecord.Id, true);
                        }
                    }
                }
            }

            return null;
        }

        public static async Task<bool> DeleteFormRecordAsync(long recordId)
        {
            if (recordId > 0)
            {
                using (var db = new DbCentre())
                {
                    using (var transaction = await db.GetDbTransactionAsync())
                    {
                        // The record may come from the index. It is written back whole with Status
                        // set to Deactivated, and the index is refreshed only after Commit.
                        var record = await GetFormRecordAsync(recordId);
                        if (record?.Id == recordId)
                        {
                            record.Status = EntityStatus.Deactivated;
                            var affected = await db.DataFormRecords.Update(record, "Id = @Id")
                                .ExecuteAsync();
                            if (affected > 0)
                            {
                                transaction.Commit();
                                await PlatformIndex.IndexItAsync(record);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Without an explicit status, records with status 0 or 10 are listed, newest first; a null
        /// result becomes an empty collection.
        /// </summary>
        public static async Task<DataFormRecordCollection> GetFormRecordsAsync(int pageIndex, int pageSize, long formId,
            EntityStatus? status = null)
        {
            if (pageIndex >= 0 && formId > 0)
            {
                using (var db = new DbCentre())
                {
                    var whereClause = "formId = @formId";

                    if (status.HasValue)
                    {
                        whereClause += "  and status = @status";
                    }
                    else
                    {
                        whereClause += " and status in (0,10)";
                    }

                    var result = await db.DataFormRecords.Query(whereClause)
                        .Params(new { formId, status })
                        .Paginated(pageIndex, pageSize, "createdOnUtc desc")
                        .FetchAsync<DataFormRecord, DataFormRecordCollection>();
                    return result ?? new DataFormRecordCollection();
                }
            }

            return new DataFormRecordCollection();
        }
    }
}

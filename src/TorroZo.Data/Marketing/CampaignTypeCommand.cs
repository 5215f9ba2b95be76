/*
 * Reads and writes the campaign types that belong to an account: an unpaged list per account, a
 * single lookup by id, create and update with a read-back after commit, and a hard delete by id
 * list. Each method opens its own DbCentre, and each write commits its transaction only when the
 * statement reports a new id or affected rows.
 */
using TorroZo.Common.Marketing;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Marketing;

public static class CampaignTypeCommand
{
    public static async Task<CampaignTypeCollection> GetCampaignTypesAsync(CampaignTypeQuery filters)
    {
        CampaignTypeCollection result = new CampaignTypeCollection();

        // A non-positive AccountId returns an empty collection without querying; the list is not
        // paged and is not filtered by status.
        if (filters.AccountId <= 0)
            return result;

        using var db = new DbCentre();

        var whereClause = " AccountId = @accountId";

        result = await db.CampaignTypes.Query(whereClause).Params(filters)
                         .FetchAsync<CampaignType, CampaignTypeCollection>();

        return result;
    }

    public static async Task<CampaignType?> CreateNewCampaignTypeAsync(CampaignType? campaignType)
    {
        // Creation requires a positive AccountId and a non-empty Name, and always stores the type
        // as Active.
        if (campaignType?.AccountId > 0 && campaignType.Name.IsNotNullOrEmpty())
        {
            campaignType.Status = EntityStatus.Active;
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    var newId = await db.CampaignTypes.Insert(campaignType, null, null, true)
                                           .ExecuteInsertAsync();
                    if (newId > 0)
                    {
                        trans.Commit();
                        return await GetCampaignTypeAsync(newId);
                    }
                }
            }
        }

        return null;
    }

    public static async Task<CampaignType?> GetCampaignTypeAsync(long campaignTypeId)
    {
        if (campaignTypeId > 0)
        {
            using (var db = new DbCentre())
            {
                return await db.CampaignTypes.Query($"Id = @campaignTypeId").Params(new { campaignTypeId })
                               .FetchAsync<CampaignType>();
            }
        }

        return null;
    }

    public static async Task<CampaignType?> UpdateCampaignTypeAsync(CampaignType? campaignType)
    {
        // Returns null unless Id, AccountId and Name are all set and a row with that Id was
        // changed; the row is matched by Id only.
        if (campaignType?.Id > 0 && campaignType.Name.IsNotNullOrEmpty() && campaignType.AccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    var affected = await db.CampaignTypes.Update(campaignType, "Id = @Id")
                                           .ExecuteAsync();
                    if (affected > 0)
                    {
                        trans.Commit();
                        return await GetCampaignTypeAsync(campaignType.Id);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Physically deletes the listed types across all accounts and returns true when any row was
    /// removed; null or empty input returns false.
    /// </summary>
    public static async Task<bool> DeleteCampaignTypesAsync(IEnumerable<long> campaignTypeIds = null)
    {
        // An array argument is used as it is, and any other sequence is copied into an array once
        // before counting and joining.
        var typeIds = campaignTypeIds as long[] ?? campaignTypeIds?.ToArray();
        if (typeIds?.Count() > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // The ids are joined into the IN list as numbers, for example [2, 9] gives "id
                    // in (2,9)".
                    var sql = "delete from CampaignTypes where id in (" + string.Join(",", typeIds) + ")";
                    {
                        var deleted = await db.CampaignTypes.FullQuery(sql)
                                              .ExecuteAsync();
                        if (deleted > 0)
                        {
                            trans.Commit();
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
}

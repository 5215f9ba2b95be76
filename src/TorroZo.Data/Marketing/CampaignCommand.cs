/*
 * Provides the data-access operations for marketing campaigns: creating, reading, updating,
 * soft-deleting and filtered paging of campaign rows, plus linking campaigns to contacts,
 * customers, leads and targets. Every public method opens its own DbCentre, and each write runs
 * inside one transaction that is committed only when the statement reports a new id or affected
 * rows. Create and update re-read the saved row through GetCampaignAsync after committing, so
 * callers get the stored values rather than the object they passed in. EnrollAsync and
 * DisenrollAsync walk four id lists in a fixed order and record each id's outcome in a
 * CampaignAssociationResult.
 */
using TorroZo.Common.Marketing;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Marketing;

public static class CampaignCommand
{
    /// <summary>
    /// Throws TorroZoDbException for a null model or a null or empty Name; callers run it inside
    /// their transaction before any write, so a throw leaves nothing committed.
    /// </summary>
    private static void Validate(Campaign model, DbCentre db)
    {
        if (model == null)
        {
            throw new TorroZoDbException("The model is null");
        }

        if (string.IsNullOrEmpty(model.Name))
        {
            throw new TorroZoDbException("Campaign name is required.");
        }
    }

    /// <summary>
    /// Returns null when the campaign is null, its AccountId is not positive, or the insert yields
    /// no positive id; the lifted comparison on a null campaign is false, so the null case never
    /// reaches Validate.
    /// </summary>
    public static async Task<Campaign?> CreateNewCampaignAsync(Campaign? campaign)
    {
        if (campaign?.AccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    Validate(campaign, db);
                    // The stored status is always forced to Active, overriding whatever status the
                    // caller set.
                    campaign.Status = EntityStatus.Active;
                    // ExecuteInsertAsync returns the new row's id, which decides whether to commit
                    // and which row to read back.
                    var newId = await db.Campaigns.Insert(campaign, null, null, true)
                                           .ExecuteInsertAsync();
                    if (newId > 0)
                    {
                        trans.Commit();
                        // The read-back opens a separate DbCentre after the commit, so it sees the
                        // committed row.
                        return await GetCampaignAsync(newId);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks up one campaign by primary key with no status filter, so rows later given status 20
    /// are still returned; a non-positive id returns null without touching the database.
    /// </summary>
    public static async Task<Campaign?> GetCampaignAsync(long campaignId)
    {
        if (campaignId > 0)
        {
            using (var db = new DbCentre())
            {
                return await db.Campaigns.Query($"Id = @campaignId").Params(new { campaignId })
                               .FetchAsync<Campaign>();
            }
        }

        return null;
    }

    /// <summary>
    /// Both Id and AccountId must be positive; otherwise, or when no row matches, the method
    /// returns null and nothing is committed.
    /// </summary>
    public static async Task<Campaign?> UpdateCampaignAsync(Campaign? campaign)
    {
        if (campaign?.Id > 0 && campaign.AccountId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    Validate(campaign, db);
                    // The row is matched only by the Id bound from the campaign object, so
                    // AccountId is written as a column value rather than used as a filter, and
                    // Status is written as supplied.
                    var affected = await db.Campaigns.Update(campaign, "Id = @Id")
                                           .ExecuteAsync();
                    if (affected > 0)
                    {
                        trans.Commit();
                        return await GetCampaignAsync(campaign.Id);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the row and sets its status column to 20, the same value GetCampaignsAsync excludes;
    /// returns true only when a row was changed.
    /// </summary>
    public static async Task<bool> DeleteCampaignAsync(long campaignId)
    {
        if (campaignId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    var affected = await db.Campaigns.FullQuery("update campaigns set status = 20 where Id = @campaignId").Params(new { campaignId })
                                           .ExecuteAsync();
                    if (affected > 0)
                    {
                        trans.Commit();
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Marks every listed campaign of the given account with EntityStatus.Deleted and returns how
    /// many rows changed, or 0 when the list is empty or nothing matched.
    /// </summary>
    public static async Task<int> DeleteCampaignsAsync(long accountId, long[] ids)
    {
        if (ids.Length > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // The AccountId condition limits the update to the caller's account, so ids
                    // belonging to another account are left unchanged and are not counted.
                    string sql = "update Campaigns set status = @status where AccountId=@OAI and Id in (";
                    // The ids are written into the IN list as numbers, for example ids [3, 8] give
                    // "Id in (3,8)".
                    sql += String.Join(',', ids);
                    sql += ")";
                    var affected = await db.Campaigns.FullQuery(sql).Params(new { OAI = accountId, status = EntityStatus.Deleted })
                                           .ExecuteAsync();
                    if (affected > 0)
                    {
                        trans.Commit();
                        return affected;
                    }
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Builds a parameterised WHERE clause from whichever filters are set and returns one page of
    /// matches; with a null filter or a non-positive AccountId it returns an empty collection
    /// without querying.
    /// </summary>
    public static async Task<CampaignCollection> GetCampaignsAsync(CampaignQuery? filters)
    {
        if (filters?.AccountId > 0)
        {
            // Every search is scoped to the account and skips rows whose status is 20.
            string whereClause = "accountId = @accountId and status<>20";
            if (filters.NameKeywords.IsNotNullOrEmpty())
            {
                // The keyword is concatenated with wildcards in SQL, so "spring" matches any name
                // containing it.
                whereClause += " and name like '%'+@NameKeywords+'%'";
            }

            if (filters.CampaignCurrencyId > 0)
            {
                whereClause += " and campaignCurrencyId = @campaignCurrencyId";
            }

            if (filters.CampaignTypeId > 0)
            {
                whereClause += " and campaignTypeId = @campaignTypeId";
            }

            if (filters.BudgetedCostFrom > 0)
            {
                whereClause += " and budgetedCost >= @budgetedCostFrom";
            }

            // An upper bound is applied only when it exceeds the lower bound, for example From 100
            // and To 50 filters only on at least 100, while From 0 and To 50 filters only on at
            // most 50.
            if (filters.BudgetedCostTo > 0 && filters.BudgetedCostTo > filters.BudgetedCostFrom)
            {
                whereClause += " and budgetedCost <= @budgetedCostTo";
            }

            if (filters.ExpectedRevenueFrom > 0)
            {
                whereClause += " and expectedRevenue >= @expectedRevenueFrom";
            }

            if (filters.ExpectedRevenueTo > 0 && filters.ExpectedRevenueTo > filters.ExpectedRevenueFrom)
            {
                whereClause += " and expectedRevenue <= @expectedRevenueTo";
            }

            if (filters.CreatedByUserId > 0)
            {
                whereClause += " and createdByUserId = @createdByUserId";
            }

            if (filters.ManagedByUserId > 0)
            {
                whereClause += " and managerUserId = @managedByUserId";
            }

            if (filters.StartedOnUtcFrom.IsValidSqlDateTime())
            {
                whereClause += " and startedOnUtc >= @startedOnUtcFrom";
            }

            // The end date applies when no valid start date is given, or when it is later than the
            // start date; otherwise only the start bound filters.
            if (filters.StartedOnUtcTo.IsValidSqlDateTime())
            {
                if (!filters.StartedOnUtcFrom.IsValidSqlDateTime() || filters.StartedOnUtcTo > filters.StartedOnUtcFrom)
                {
                    whereClause += " and startedOnUtc <= @startedOnUtcTo";
                }
            }

            if (filters.EndedOnUtcFrom.IsValidSqlDateTime())
            {
                whereClause += " and endedOnUtc >= @endedOnUtcFrom";
            }

            if (filters.EndedOnUtcTo.IsValidSqlDateTime())
            {
                if (!filters.EndedOnUtcFrom.IsValidSqlDateTime() || filters.EndedOnUtcTo > filters.EndedOnUtcFrom)
                {
                    whereClause += " and endedOnUtc <= @endedOnUtcTo";
                }
            }

            if (filters.ExpectedResponseRateFrom > 0)
            {
                whereClause += " and expectedResponseRate >= @expectedResponseRateFrom";
            }

            if (filters.ExpectedResponseRateTo > 0 && filters.ExpectedResponseRateTo > filters.ExpectedResponseRateFrom)
            {
                whereClause += " and expectedResponseRate <= @expectedResponseRateTo";
            }

            if (filters.ExpectedRevenueFrom > 0)
            {
                whereClause += " and expectedRevenue >= @expectedRevenueFrom";
            }

            if (filters.ExpectedRevenueTo > 0 && filters.ExpectedRevenueTo > filters.ExpectedRevenueFrom)
            {
                whereClause += " and expectedRevenue <= @expectedRevenueTo";
            }

            using (var db = new DbCentre())
            {
                // The query starts on the Campaigns table; an association filter below switches
                // the select source to a view that adds the linked entity's id column.
                IRestmeDbQuery<Campaign> campaignsQuery = db.Campaigns;
                // When several association filters are set, each later check replaces the table
                // source, so the target view wins while every matching condition is still
                // appended.
                if (filters.AssociatedContactId > 0)
                {
                    campaignsQuery.CustomSelectTableSource = "vw_ContactCampaigns";
                    whereClause += " and ContactId = @associatedContactId";
                }

                if (filters.AssociatedCustomerId > 0)
                {
                    campaignsQuery.CustomSelectTableSource = "vw_CustomerCampaigns";
                    whereClause += " and CustomerId = @associatedCustomerId";
                }

                if (filters.AssociatedLeadId > 0)
                {
                    campaignsQuery.CustomSelectTableSource = "vw_LeadCampaigns";
                    whereClause += " and LeadId = @associatedLeadId";
                }

                if (filters.AssociatedTargetId > 0)
                {
                    campaignsQuery.CustomSelectTableSource = "vw_TargetCampaigns";
                    whereClause += " and targetId = @associatedTargetId";
                }

                // A missing sort defaults to newest id first, and this default is written back
                // onto the caller's filters object.
                if (string.IsNullOrEmpty(filters.Sort))
                {
                    filters.Sort = "Id desc";
                }

                // Params(filters) supplies every @name in the clause from the filter's properties,
                // and Paginated applies PageIndex, PageSize and Sort to the query.
                return await campaignsQuery.Query(whereClause).Params(filters)
                                           .Paginated(filters.PageIndex, filters.PageSize, filters.Sort)
                                           .FetchAsync<Campaign, CampaignCollection>();
            }
        }

        return new CampaignCollection();
    }

    /// <summary>
    /// Inserts association rows linking the campaign to each given id, in the order contacts,
    /// customers, leads and then targets, all in one transaction; returns null when campaignId is
    /// not positive.
    /// </summary>
    public static async Task<CampaignAssociationResult> EnrollAsync(long campaignId, long[]? contactIds, long[]? customerIds, long[]? leadIds, long[]? targetIds, bool skipAnyFailed = true)
    {
        CampaignAssociationResult? result = null;
        if (campaignId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // Succeeded and Failed arrays are set only for lists that have entries, so a
                    // list that is null or empty leaves those properties at the result object's
                    // defaults.
                    result = new CampaignAssociationResult()
                             {
                                 CampaignId = campaignId
                             };
                    // With contactIds [5, 6, 7] where 6 throws and skipAnyFailed is true,
                    // SucceededContactIds ends as [5, 7], FailedContactIds as [6], and the loop
                    // continues.
                    if (contactIds?.Length > 0)
                    {
                        result.FailedContactIds = Array.Empty<long>();
                        result.SucceededContactIds = Array.Empty<long>();
                        foreach (var cid in contactIds)
                        {
                            try
                            {
                                var qry = db.ContactCampaignAssociations.Insert(new ContactCampaignAssociation()
                                                                                {
                                                                                    CampaignId = campaignId,
                                                                                    ContactId = cid,
                                                                                    CreatedOnUtc = DateTime.UtcNow,
                                                                                    Status = EntityStatus.Active
                                                                                }, null, null, false);
                                // An insert that runs but reports zero rows is added to neither
                                // list.
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    // Append followed by ToArray builds a new array on every
                                    // success, so the order of the array matches the order of the
                                    // input.
                                    result.SucceededContactIds = result.SucceededContactIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedContactIds = result.FailedContactIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                // When skipAnyFailed is false the first failure stops everything:
                                // the later id lists are not touched, and the method returns
                                // before Commit, so none of the inserts are committed.
                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    // Customer ids follow the same success, failure and cancellation rules as
                    // contact ids.
                    if (customerIds?.Length > 0)
                    {
                        result.FailedCustomerIds = Array.Empty<long>();
                        result.SucceededCustomerIds = Array.Empty<long>();
                        foreach (var cid in customerIds)
                        {
                            try
                            {
                                var qry = db.CustomerCampaignAssociations.Insert(new CustomerCampaignAssociation()
                                                                                 {
                                                                                     CampaignId = campaignId,
                                                                                     CustomerId = cid,
                                                                                     CreatedOnUtc = DateTime.UtcNow,
                                                                                     Status = EntityStatus.Active
                                                                                 }, null, null, false);
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededCustomerIds = result.SucceededCustomerIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedCustomerIds = result.FailedCustomerIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    // Lead ids follow the same success, failure and cancellation rules as contact
                    // ids.
                    if (leadIds?.Length > 0)
                    {
                        result.FailedLeadIds = Array.Empty<long>();
                        result.SucceededLeadIds = Array.Empty<long>();
                        foreach (var cid in leadIds)
                        {
                            try
                            {
                                var qry = db.LeadCampaignAssociations.Insert(new LeadCampaignAssociation()
                                                                             {
                                                                                 CampaignId = campaignId,
                                                                                 LeadId = cid,
                                                                                 CreatedOnUtc = DateTime.UtcNow,
                                                                                 Status = EntityStatus.Active
                                                                             }, null, null, false);
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededLeadIds = result.SucceededLeadIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedLeadIds = result.FailedLeadIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    // Target ids follow the same success, failure and cancellation rules as
                    // contact ids.
                    if (targetIds?.Length > 0)
                    {
                        result.FailedTargetIds = Array.Empty<long>();
                        result.SucceededTargetIds = Array.Empty<long>();
                        foreach (var cid in targetIds)
                        {
                            try
                            {
                                var qry = db.TargetCampaignAssociations.Insert(new TargetCampaignAssociation()
                                                                               {
                                                                                   CampaignId = campaignId,
                                                                                   TargetId = cid,
                                                                                   CreatedOnUtc = DateTime.UtcNow,
                                                                                   Status = EntityStatus.Active
                                                                               }, null, null, false);
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededTargetIds = result.SucceededTargetIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedTargetIds = result.FailedTargetIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    // This is reached only when every failure was skipped, so the transaction
                    // commits every insert that succeeded, even when some ids failed.
                    if (!result.ExecutionCancelled)
                    {
                        trans.Commit();
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Removes association rows between the campaign and the given ids, with the same list order,
    /// per-id bookkeeping, skipAnyFailed handling and single transaction as EnrollAsync; returns
    /// null when campaignId is not positive.
    /// </summary>
    public static async Task<CampaignAssociationResult> DisenrollAsync(long campaignId, long[]? contactIds, long[]? customerIds, long[]? leadIds, long[]? targetIds, bool skipAnyFailed = true)
    {
        CampaignAssociationResult? result = null;
        if (campaignId > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    result = new CampaignAssociationResult()
                             {
                                 CampaignId = campaignId
                             };
                    if (contactIds?.Length > 0)
                    {
                        result.FailedContactIds = Array.Empty<long>();
                        result.SucceededContactIds = Array.Empty<long>();
                        foreach (var cid in contactIds)
                        {
                            try
                            {
                                // The delete is matched only on campaignId and contactId taken
                                // from this object, so the CreatedOnUtc and Status values set here
                                // do not narrow it.
                                var qry = db.ContactCampaignAssociations.Delete(new ContactCampaignAssociation()
                                                                                {
                                                                                    CampaignId = campaignId,
                                                                                    ContactId = cid,
                                                                                    CreatedOnUtc = DateTime.UtcNow,
                                                                                    Status = EntityStatus.Active
                                                                                }, "campaignId = @campaignId and contactId = @contactId");
                                // An id with no existing link deletes zero rows and is counted as
                                // neither succeeded nor failed.
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededContactIds = result.SucceededContactIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedContactIds = result.FailedContactIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                // Cancelling returns before Commit, so none of the deletes made so
                                // far in this call are committed.
                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    if (customerIds?.Length > 0)
                    {
                        result.FailedCustomerIds = Array.Empty<long>();
                        result.SucceededCustomerIds = Array.Empty<long>();
                        foreach (var cid in customerIds)
                        {
                            try
                            {
                                // Customer links are matched on campaignId and customerId only.
                                var qry = db.CustomerCampaignAssociations.Delete(new CustomerCampaignAssociation()
                                                                                 {
                                                                                     CampaignId = campaignId,
                                                                                     CustomerId = cid,
                                                                                     CreatedOnUtc = DateTime.UtcNow,
                                                                                     Status = EntityStatus.Active
                                                                                 }, "campaignId = @campaignId and customerId = @customerId");
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededCustomerIds = result.SucceededCustomerIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedCustomerIds = result.FailedCustomerIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    if (leadIds?.Length > 0)
                    {
                        result.FailedLeadIds = Array.Empty<long>();
                        result.SucceededLeadIds = Array.Empty<long>();
                        foreach (var cid in leadIds)
                        {
                            try
                            {
                                // Lead links are matched on campaignId and leadId only.
                                var qry = db.LeadCampaignAssociations.Delete(new LeadCampaignAssociation()
                                                                             {
                                                                                 CampaignId = campaignId,
                                                                                 LeadId = cid,
                                                                                 CreatedOnUtc = DateTime.UtcNow,
                                                                                 Status = EntityStatus.Active
                                                                             }, "campaignId = @campaignId and leadId = @leadId");
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededLeadIds = result.SucceededLeadIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedLeadIds = result.FailedLeadIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    if (targetIds?.Length > 0)
                    {
                        result.FailedTargetIds = Array.Empty<long>();
                        result.SucceededTargetIds = Array.Empty<long>();
                        foreach (var cid in targetIds)
                        {
                            try
                            {
                                // Target links are matched on campaignId and targetId only.
                                var qry = db.TargetCampaignAssociations.Delete(new TargetCampaignAssociation()
                                                                               {
                                                                                   CampaignId = campaignId,
                                                                                   TargetId = cid,
                                                                                   CreatedOnUtc = DateTime.UtcNow,
                                                                                   Status = EntityStatus.Active
                                                                               }, "campaignId = @campaignId and targetId = @targetId");
                                if (await qry.ExecuteAsync() > 0)
                                {
                                    result.SucceededTargetIds = result.SucceededTargetIds.Append(cid).ToArray();
                                }
                            }
                            catch (Exception)
                            {
                                result.FailedTargetIds = result.FailedTargetIds.Append(cid).ToArray();
                                if (skipAnyFailed)
                                {
                                    continue;
                                }

                                result.ExecutionCancelled = true;
                                return result;
                            }
                        }
                    }

                    // With skipped failures the commit keeps every delete that succeeded.
                    if (!result.ExecutionCancelled)
                    {
                        trans.Commit();
                    }
                }
            }
        }

        return result;
    }
}

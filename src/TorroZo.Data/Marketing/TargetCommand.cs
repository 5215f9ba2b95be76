/*
 * Static data-access commands for marketing targets: create, update, soft delete, filtered paged
 * search, photo link, bulk assignment to a user, and conversion of targets into leads. Methods
 * open their own DbCentre, and writing methods open a transaction. That transaction is committed
 * only after the write reports affected rows or a positive insert id; otherwise it is disposed
 * without Commit. Create and update commit first and then reload the row through GetTargetAsync on
 * a fresh connection. Deletion only sets the status to EntityStatus.Deleted, which GetTargetsAsync
 * filters out. Rows that ConvertLead writes to Targets_ConvertedLeads are what AssignedToUser uses
 * to tell completed targets from open ones.
 */
using Newtonsoft.Json;
using TorroZo.Common.Marketing;
using TorroZo.Common.Sales;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Marketing;

public static class TargetCommand
{
    /// <summary>
    /// Rejects a null model or an empty Name with TorroZoDbException; the db argument is not read.
    /// Callers run it after opening their transaction, so a throw leaves that transaction
    /// uncommitted.
    /// </summary>
    private static void Validate(Target model, DbCentre db)
    {
        if (model == null)
        {
            throw new TorroZoDbException("The model is null");
        }

        if (string.IsNullOrEmpty(model.Name))
        {
            throw new TorroZoDbException("Target name is required.");
        }
    }
    
    public static async Task<Target> CreateTargetAsync(Target model)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        Validate(model, db);
        // A new target always starts as New, whatever status the caller supplied.
        model.Status = EntityStatus.New;
        // Caller-supplied timestamps are kept when they pass IsValidSqlDateTime; any other value
        // is replaced with the current UTC time.
        if (!DateTimeUtils.IsValidSqlDateTime(model.CreatedOnUtc))
        {
            model.CreatedOnUtc = DateTime.UtcNow;
        }

        if (!DateTimeUtils.IsValidSqlDateTime(model.UpdatedOnUtc))
        {
            model.UpdatedOnUtc = DateTime.UtcNow;
        }

        var id = await db.Targets.Insert(model).ExecuteInsertAsync();
        // A non-positive id means the insert produced nothing, so the method returns null without
        // committing.
        if (id > 0)
        {
            trans.Commit();
            model.Id = id;
            // Reloads from the database so the caller gets the row as stored rather than the model
            // it passed in.
            return await GetTargetAsync(id);
        }

        return null;
    }

    public static async Task<Target> UpdateTargetAsync(Target target)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        Validate(target, db);
        // UpdatedOnUtc is always overwritten, so a caller-supplied value is ignored.
        target.UpdatedOnUtc = DateTime.UtcNow;

        // The current row is read inside the same transaction so the flag comparisons below see
        // the values being replaced.
        var oldTarget = await db.Targets.Query("Id=@Id")
            .Params(new { Id = target.Id })
            .FetchAsync<Target>();
        if (oldTarget == null)
        {
            throw new Exception("The target id is invalid.");
        }

        // The request timestamp is stamped only when the flag actually flips, in either direction;
        // an unchanged flag keeps whatever timestamp the caller sent.
        if (oldTarget.DoNotCallRequestedByRecipient != target.DoNotCallRequestedByRecipient)
        {
            target.DoNotCallRequestedByRecipientOnUtc = DateTime.UtcNow;
        }
        
        if (oldTarget.DoNotEmailRequestedByRecipient != target.DoNotEmailRequestedByRecipient)
        {
            target.DoNotEmailRequestedByRecipientOnUtc = DateTime.UtcNow;
        }

        // Unknown acts as "leave unchanged": the stored status is carried over, so a caller can
        // update other fields without knowing the status.
        if (target.Status == EntityStatus.Unknown)
        {
            target.Status = oldTarget.Status;
        }

        if (await db.Targets.Update(target, "Id = @Id").ExecuteAsync() > 0)
        {
            trans.Commit();
            return await GetTargetAsync(target.Id);
        }

        return null;
    }

    public static async Task<Target> GetTargetAsync(long targetId)
    {
        // A zero or negative id returns null without opening a connection.
        if (targetId > 0)
        {
            using var db = new DbCentre();
            return await db.Targets.Query("Id=@targetId")
                .Params(new { targetId })
                .FetchAsync<Target>();
        }

        return null;
    }

    public static async Task<bool> DeleteTargetAsync(long targetId)
    {
        if (targetId > 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // Soft delete: the row stays in place and only its status changes. Success requires
            // exactly one affected row, so a missing id returns false.
            if (await db.Targets
                    .FullQuery("update Targets set status = @status where Id = @targetId")
                    .Params(new { targetId, status = EntityStatus.Deleted }).ExecuteAsync() == 1)
            {
                trans.Commit();
                return true;
            }
        }
        
        return false;
    }

    public static async Task<int> DeleteTargetsAsync(long ownerAccountId, long[] ids)
    {
        if (ids.Length > 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // The ids are joined straight into the IN list. For example, {3, 7} gives "Id in
            // (3,7)". The OwnerAccountId condition limits the change to that account's rows.
            var sql = "update Targets set status = @status where OwnerAccountId=@OAI and Id in (";
            sql += string.Join(',', ids);
            sql += ")";
            var n = await db.Targets.FullQuery(sql).Params(new
            {
                OAI = ownerAccountId,
                status = EntityStatus.Deleted
            }).ExecuteAsync();
            if (n > 0)
            {
                trans.Commit();
                // Returns the number of rows marked deleted; an empty id array or no matching rows
                // gives 0.
                return n;
            }
        }
        return 0;
    }
    
    public static async Task<TargetCollection> GetTargetsAsync(TargetQuery sea)
    {
        using var db = new DbCentre();
        // The base filter keeps the account's non-deleted targets that are either unassigned or
        // assigned to the requesting user.
        var where = $" OwnerAccountId = @OwnerAccountId";
        where += $" and Status <> {(int)EntityStatus.Deleted}";
        where += $" and (AssignedToUserId is null or AssignedToUserId=@AssignedToUserId)";
        // The keyword is matched as a substring against names, both first/last orderings, every
        // phone column and email.
        if (sea.NameKeywords.IsNotNullOrEmpty())
        {
            where +=
                $" and ( name like '%'+@nameKeywords+'%' or firstName like '%'+@nameKeywords+'%' or " +
                " firstName+' '+lastName like '%'+@nameKeywords+'%' or lastName+' '+firstName like '%'+@nameKeywords+'%' or " +
                " homePhoneNumber like '%'+@nameKeywords+'%' or WorkPhoneNumber like '%'+@nameKeywords+'%' or " +
                " mobilePhoneNumber like '%'+@nameKeywords+'%' or faxNumber like '%'+@nameKeywords+'%' or " +
                " email like '%'+@nameKeywords+'%')";
        }
        
        // Narrows the base filter so unassigned targets drop out and only the user's own targets
        // remain.
        if (sea.AssignedToUserOnly)
        {
            where += $" and AssignedToUserId=@AssignedToUserId";
        }

        // The nullable flags here and below are three-way: true and false add opposite filters,
        // and null adds none. An unconverted target has a ConvertedLeadId that is null or 0.
        if (sea.IsConverted == true)
        {
            where += $" and ConvertedLeadId >0";
        }else if (sea.IsConverted == false)
        {
            where += $" and ISNULL(ConvertedLeadId,0) = 0";
        }

        if (sea.HasEmail == true)
        {
            where += " and ISNULL(Email,'') <> ''";
        }else if (sea.HasEmail == false)
        {
            where += " and (Email = '' or Email is null)";
        }

        if (sea.HasMobile == true)
        {
            where += " and ISNULL(MobilePhoneNumber,'') <> ''";
        }else if (sea.HasMobile == false)
        {
            where += " and (MobilePhoneNumber = '' or MobilePhoneNumber is null)";
        }

        if (sea.HasWorkPhone == true)
        {
            where += " and ISNULL(WorkPhoneNumber,'') <> ''";
        }else if (sea.HasWorkPhone == false)
        {
            where += " and (WorkPhoneNumber = '' or WorkPhoneNumber is null)";
        }

        if (sea.HasHomePhone == true)
        {
            where += " and ISNULL(HomePhoneNumber,'') <> ''";
        }else if (sea.HasHomePhone == false)
        {
            where += " and (HomePhoneNumber = '' or HomePhoneNumber is null)";
        }

        if (sea.AllowCalls == true)
        {
            where += " and ISNULL(DoNotCall,0)=0";
        }else if (sea.AllowCalls == false)
        {
            where += " and DoNotCall=1";
        }

        if (sea.AllowEmail == true)
        {
            where += " and ISNULL(DoNotEmail,0)=0";
        }else if (sea.AllowEmail == false)
        {
            where += " and DoNotEmail = 1";
        }

        // Both date bounds are inclusive and apply independently, so giving only one bound leaves
        // the other end open.
        if (DateTimeUtils.IsValidSqlDateTime(sea.CreatedOnUtcFrom))
        {
            where += " and createdOnUtc >= @createdOnUtcFrom";
        }

        if (DateTimeUtils.IsValidSqlDateTime(sea.CreatedOnUtcTo))
        {
            where += " and createdOnUtc <= @createdOnUtcTo";
        }
        
        var query= db.Targets.Query(where)
            .Params(new
            {
                sea.OwnerAccountId, sea.AssignedToUserId, 
                sea.CampaignId,
                sea.CreatedOnUtcFrom,
                sea.CreatedOnUtcTo,
                sea.NameKeywords
            });
        
        // A missing sort falls back to newest id first. The default is written back onto the
        // caller's query object.
        if (sea.Sort.IsNullOrEmpty())
        {
            sea.Sort = "Id desc";
        }
        return await query.Paginated(sea.PageIndex, sea.PageSize, sea.Sort).FetchAsync<Target, TargetCollection>();
    }

    public static async Task<bool> UpdateTargetPhotoAsync(long targetId, long fid)
    {
        // A file id of 0 passes this check and is stored as PhotoFileItemId 0. Success requires
        // exactly one updated row.
        if (targetId > 0 && fid >= 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            if (await db.Targets
                    .FullQuery("update Targets set PhotoFileItemId = @fid where Id = @targetId")
                    .Params(new { fid, targetId }).ExecuteAsync() == 1)
            {
                trans.Commit();
                return true;
            }
        }

        return false;
    }

    public static async Task<int> AssignedToUser(long ownerAccountId, long userId, long[] ids)
    {
        if (ids.Length > 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // Only listed ids that are still unassigned, belong to the account and have a status
            // other than 20 can be taken; any others in the list are dropped.
            var where = "AssignedToUserId is null and OwnerAccountId=@OAI" +
                        " and Status<>20 and Id in (";
            where += string.Join(',', ids);
            where += ")";
            
            var unassignedTargets = await db.Targets.Query(where)
                .Params(new { OAI = ownerAccountId })
                .FetchAsync<Target, TargetCollection>();
            
            // Throws when none of the requested ids qualifies, instead of returning 0.
            if (unassignedTargets == null || unassignedTargets.Count() == 0)
            {
                throw new TorroZoException("The Status of selected Targets are not avolid.");
            }

            // check if more then 100 dilas assigned on hand
            var sql = "select count(1) from Targets a left join Targets_ConvertedLeads b on a.Id=b.TargetId where a.OwnerAccountId = @OAI "+
                " and a.Status <> 20 and a.AssignedToUserId=@AssignedToUserId and b.LeadId is null";
            // Counts targets already held by the user that have no Targets_ConvertedLeads row, so
            // converted targets no longer count toward the cap.
            var uncompletedCount = await db.Targets.FullQuery(sql).Params(new { OAI= ownerAccountId, AssignedToUserId=userId })
                .ExecuteScalarAsync<int>();
            // The cap covers new plus held targets. For example, a user holding 95 can take 5 more
            // (total 100) but not 8 (total 103).
            if (unassignedTargets.Count + uncompletedCount > 100)
            {
                throw new TorroZoException("Sorry, not allowed more then 100 targets uncompleted.");
            }
            // The update uses only the qualifying ids fetched above, so the return value counts
            // newly assigned targets.
            ids = unassignedTargets.Select(p => p.Id).ToArray();
            sql = "update Targets set AssignedToUserId = @AssignedToUserId where OwnerAccountId=@OAI and Id in (";
            sql += string.Join(',', ids);
            sql += ")";
            var n = await db.Targets.FullQuery(sql).Params(new
            {
                OAI = ownerAccountId,
                AssignedToUserId=userId
            }).ExecuteAsync();
            if (n > 0)
            {
                trans.Commit();
                return n;
            }
        }
        return 0;
    }

    public static async Task<int> ConvertLead(long[] ids, Lead model
        , bool createOpportunity=false)
    {
        using var db = new DbCentre();
        using var trans = await db.GetDbTransactionAsync();
        // These checks apply only when an opportunity will be created: a name, a non-zero amount
        // and a currency are required.
        if (createOpportunity)
        {
            if (string.IsNullOrEmpty(model.OpportunityName))
            {
                throw new TorroZoException("Opportunity name is not allowed empty");
            }

            if (model.OpportunityAmount == 0)
            {
                throw new TorroZoException($"Opportunity amount must more then zero.");
            }

            if (model.OpportunityCurrencyId == 0)
            {
                throw new TorroZoException("Opportunity currency must provide.");
            }
        }
        
        // A positive amount needs a currency even when no opportunity is created, because the
        // amount is still copied onto each lead.
        if (model.OpportunityAmount > 0 && model.OpportunityCurrencyId == 0)
        {
            throw new TorroZoDbException("OpportunityCurrency is not allowed empty");
        }

        // Only assigned targets of the model's account are converted; unassigned ids in the list
        // are skipped silently.
        var where = "OwnerAccountId=@OwnerAccountId and AssignedToUserId is not null and id in (";
        where += string.Join(',', ids);
        where += ")";
        var targets = await db.Targets.Query(where).Params(new
            {
                model.OwnerAccountId
            })
            .FetchAsync<Target,TargetCollection>();
        var success = 0;
        foreach (var target in targets)
        {
            try
            {
                // Targets whose ConvertedLeadId is positive are skipped and not counted.
                if (target.ConvertedLeadId > 0)
                {
                    continue;
                }
                
                // The JSON round trip copies every target property whose name matches a Lead
                // property. The lines below then overwrite the opportunity, source and website
                // fields from the model.
                var targetJson = JsonConvert.SerializeObject(target);
                var lead = JsonConvert.DeserializeObject<Lead>(targetJson);
                lead.OpportunityName = model.OpportunityName;
                lead.OpportunityAmount = model.OpportunityAmount;
                lead.OpportunityCurrencyId = model.OpportunityCurrencyId;
                lead.LeadSourceId = model.LeadSourceId;
                lead.LeadSourceDescription = model.LeadSourceDescription;
                lead.Website = model.Website;
                lead.CreatedOnUtc = DateTime.UtcNow;
                // This throw is caught below, so a target with no name is skipped while the loop
                // goes on with the rest.
                if (string.IsNullOrEmpty(lead.Name))
                {
                    throw new TorroZoException("Lead name is required.");
                }
                
                var id = await db.Leads.Insert(lead).ExecuteInsertAsync();
                
                if (id > 0)
                {
                    // The link row records which target produced which lead. AssignedToUser relies
                    // on it to stop counting the target as uncompleted.
                    await db.Leads.FullQuery("insert into Targets_ConvertedLeads (TargetId,LeadId,CreatedOnUtc) values (@TargetId,@LeadId,@CreatedOnUtc)")
                        .Params(new { TargetId=target.Id, LeadId=id, CreatedOnUtc= DateTime.UtcNow })
                        .ExecuteAsync();

                    if (createOpportunity)
                    {
                        // The opportunity is created under the target's owner account with status
                        // New, using the amount and currency from the model.
                        await db.Opportunities.FullQuery("insert into Opportunities (AccountId,Status,Name,CurrencyId,OpportunityValue,CreatedOnUtc) values (@AccountId,@Status,@Name,@CurrencyId,@OpportunityValue,@CreatedOnUtc)")
                            .Params(new
                            {
                                AccountId=target.OwnerAccountId,
                                Status = EntityStatus.New,
                                Name= lead.OpportunityName,
                                CurrencyId = lead.OpportunityCurrencyId,
                                OpportunityValue = lead.OpportunityAmount,
                                CreatedOnUtc = DateTime.UtcNow
                            })
                            .ExecuteAsync(); 
                    }
                    
                    // Counts only targets whose lead insert returned a positive id.
                    success++;
                }
            }
            catch (TorroZoException)
            {
            }
        }

        // All lead, link and opportunity inserts share one transaction, which is committed only
        // when at least one target was converted.
        if (success > 0)
        {
            trans.Commit();
        }
        return success;
    }
}

/*
 * Keeps free-text tags and their links to leads, products, projects, tasks, targets, customers,
 * site contents and site products in the database, and mirrors those links into a search index.
 * PopulateTagAsync resolves a tag name to a row in Tags, creating the row when it is missing. It
 * then makes sure the link row for the tag's concrete subtype exists, or raises that link's
 * weight, and queues the link for background indexing. GetEntityTagsAsync reads one owner's link
 * rows, removes that owner's documents from the Elasticsearch index and re-indexes what it read.
 * UpdateEntityTagsAsync builds on both: it reads the current links, deletes the unwanted or
 * renamed ones, re-populates the incoming set through one shared DbCentre, and returns a fresh
 * read.
 */
using System.Data;
using System.Linq.Expressions;
using Nest;
using TorroZo.Common.Tags;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Tags;

/// <summary>
/// Holds no state. Each method creates its own DbCentre, and a connection is shared only when one
/// is passed into PopulateTagAsync as existingDb.
/// </summary>
public static class TagCommand
{
    /// <summary>
    /// Returns null for a null tag or a blank name. Otherwise it returns the link row found for the
    /// tag's subtype, or the plain Tags row when the tag matches none of the handled subtypes. The
    /// result is also null when a link insert yields zero or no Tags row can be resolved.
    /// popTagWeight decides whether rows that already exist gain 0.01 weight. Passing existingDb
    /// runs the queries on the caller's DbCentre and skips the commit here.
    /// </summary>
    public static async Task<ITag> PopulateTagAsync(ITag tag, bool popTagWeight = true, DbCentre existingDb = null)
    {
        // The null-conditional chain compared with != true treats a null Name like an empty one.
        // null?.Trim() gives null, and null != true is true, so the method exits. A name of "   "
        // trims to "", which fails IsNotNullOrEmpty and exits the same way.
        if (tag == null || tag.Name?.Trim().IsNotNullOrEmpty() != true) return null;
        ITag result = null;
        // This DbCentre is created even when existingDb is supplied, because the transaction below
        // is taken from it and the outer finally disposes it.
        var ownDb = new DbCentre();
        try
        {
            // Every query and update below goes through db, so with existingDb they run on the
            // caller's DbCentre rather than on ownDb.
            var db = existingDb ?? ownDb;
            // The transaction is taken from ownDb whichever db is in use. The inner finally
            // disposes it whether or not Commit was reached.
            var transaction = await ownDb.GetDbTransactionAsync();
            try
            {
                // Names are matched after trimming, so " red " and "red" resolve to the same Tags
                // row, and a new row is stored with the trimmed name.
                var systemEntityTag = await db.Tags.Query<EntityTag>("name=@tag").Params(new { tag = tag.Name.Trim() })
                    .FetchAsync<EntityTag>();
                // A missing row and an Id of zero or less both count as not found. A null Id
                // compared with 0 is false, so the negation is true.
                if (!(systemEntityTag?.Id > 0))
                {
                    // New tags are stored as Active. ExecuteInsertAsync returns the new key, and
                    // the row is read back by that Id so the result is the stored row rather than
                    // the object built here.
                    var newTagId = await db.Tags.Insert(new EntityTag
                        {
                            Name = tag.Name.Trim(),
                            Status = EntityStatus.Active
                        })
                        .ExecuteInsertAsync();
                    // If no positive key comes back, systemEntityTag stays null. The whole link
                    // step below is then skipped and the method returns null.
                    if (newTagId > 0)
                        systemEntityTag =
                            await db.Tags.Query<EntityTag>("Id = @newTagId").Params(new { newTagId })
                                .FetchAsync<EntityTag>();
                }
                else if (popTagWeight)
                {
                    // An existing name is reused rather than duplicated, and each reuse raises its
                    // weight by 0.01, so 1.00 becomes 1.01. When popTagWeight is false the weight
                    // is left unchanged.
                    await db.Tags.FullQuery<EntityTag>("update Tags set weight = weight + 0.01  where Id=@tagId")
                        .Params(new { tagId = systemEntityTag.Id }).ExecuteAsync();
                }

                // Reached with a usable row either from the first lookup or from the read-back
                // after the insert.
                if (systemEntityTag?.Id > 0)
                {
                    // Assigned first so that a tag of none of the handled subtypes still returns
                    // the shared Tags row.
                    result = systemEntityTag;

                    // Each branch below handles one link table in the same way. It looks up the
                    // pair of resolved TagId and owner id, inserts the pair when absent and reads
                    // it back, or else raises its weight. It then replaces result with the link
                    // row and queues that row for indexing. Only the first type test that matches
                    // runs.
                    if (tag is ProductEntityTag productTag)
                    {
                        // The lookup uses the resolved Tags Id, not the TagId carried by the
                        // incoming object, so a caller only needs to supply a name and a
                        // ProductId.
                        var existingProductTag =
                            await db.ProductTags
                                .Query<ProductEntityTag>("TagId = @tagId and ProductId = @productId")
                                .Params(new { tagId = systemEntityTag.Id, productId = productTag.ProductId })
                                .FetchAsync<ProductEntityTag>();
                        // The link counts as existing only when the fetched row has a positive
                        // ProductId.
                        if (!(existingProductTag?.ProductId > 0))
                        {
                            // The insert is started here and awaited in the condition below. Only
                            // a positive result leads to the read-back.
                            var inserted = db.ProductTags.Insert(new ProductEntityTag
                                {
                                    ProductId = productTag.ProductId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            // When the insert yields zero, existingProductTag stays null. result
                            // then becomes null and null is passed to the indexer.
                            if (await inserted > 0)
                                existingProductTag = await db.ProductTags
                                    .Query<ProductEntityTag>("TagId = @tagId and ProductId = @productId")
                                    .Params(new { tagId = systemEntityTag.Id, productId = productTag.ProductId })
                                    .FetchAsync<ProductEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            // This link weight is separate from the Tags row weight. When both
                            // rows already exist and popTagWeight is true, one call raises both by
                            // 0.01.
                            await db.ProductTags
                                .FullQuery<ProductEntityTag>(
                                    "update Tags_Products set weight = weight + 0.01  where tagId=@tagId and productId = @productId")
                                .Params(new { tagId = systemEntityTag.Id, productId = productTag.ProductId })
                                .ExecuteAsync();
                        }

                        // Overrides the Tags row assigned earlier, so a product tag returns its
                        // link row, or null.
                        result = existingProductTag;
                        // IndexItAsync is invoked here and its task is handed to
                        // RunInBackgroundAndForget. The method does not await indexing before
                        // committing and returning.
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingProductTag));
                    }
                    else if (tag is LeadEntityTag leadTag)
                    {
                        // Lead branch: the same pattern, keyed on LeadId in the lead link table.
                        var existingLeadTag =
                            await db.LeadTags
                                .Query<LeadEntityTag>("TagId = @tagId and LeadId = @leadId")
                                .Params(new { tagId = systemEntityTag.Id, leadId = leadTag.LeadId })
                                .FetchAsync<LeadEntityTag>();
                        // The link counts as existing only when LeadId on the fetched row is
                        // positive.
                        if (!(existingLeadTag?.LeadId > 0))
                        {
                            // Awaited in the condition below, where only a positive result
                            // triggers the read-back.
                            var inserted = db.LeadTags
                                .Insert(new LeadEntityTag
                                {
                                    LeadId = leadTag.LeadId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingLeadTag = await db.LeadTags
                                    .Query<LeadEntityTag>(
                                        "TagId = @tagId and LeadId = @leadId")
                                    .Params(new { tagId = systemEntityTag.Id, leadId = leadTag.LeadId })
                                    .FetchAsync<LeadEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            // Raises the existing lead link's weight by 0.01, separately from the
                            // Tags row.
                            await db.LeadTags.FullQuery<LeadEntityTag>(
                                    "update Tags_Leads set weight = weight + 0.01  where tagId=@tagId and leadId = @leadId")
                                .Params(new { tagId = systemEntityTag.Id, leadId = leadTag.LeadId })
                                .ExecuteAsync();
                        }

                        // Null when the insert above produced nothing.
                        result = existingLeadTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingLeadTag));
                    }
                    else if (tag is TargetEntityTag targetTag)
                    {
                        // Target branch: the same pattern, keyed on TargetId.
                        var existingTargetTag =
                            await db.TargetTags
                                .Query<TargetEntityTag>("TagId = @tagId and TargetId = @targetId")
                                .Params(new { tagId = systemEntityTag.Id, targetId = targetTag.TargetId })
                                .FetchAsync<TargetEntityTag>();
                        // The link counts as existing only when TargetId on the fetched row is
                        // positive.
                        if (!(existingTargetTag?.TargetId > 0))
                        {
                            var inserted = db.TargetTags.Insert(new TargetEntityTag
                                {
                                    TargetId = targetTag.TargetId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingTargetTag = await db.TargetTags
                                    .Query<TargetEntityTag>(
                                        "TagId = @tagId and TargetId = @targetId")
                                    .Params(new { tagId = systemEntityTag.Id, targetId = targetTag.TargetId })
                                    .FetchAsync<TargetEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            // Raises the existing target link's weight only when popTagWeight is
                            // true.
                            await db.TargetTags.FullQuery<TargetEntityTag>(
                                    "update Tags_Targets set weight = weight + 0.01  where tagId=@tagId and targetId = @targetId")
                                .Params(new { tagId = systemEntityTag.Id, targetId = targetTag.TargetId })
                                .ExecuteAsync();
                        }

                        result = existingTargetTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingTargetTag));
                    }
                    else if (tag is CustomerEntityTag customerTag)
                    {
                        // Customer branch: the same pattern, keyed on CustomerId.
                        var existingCustomerTag =
                            await db.CustomerTags
                                .Query<CustomerEntityTag>(
                                    "TagId = @tagId and CustomerId = @customerId")
                                .Params(new
                                    { tagId = systemEntityTag.Id, customerId = customerTag.CustomerId })
                                .FetchAsync<CustomerEntityTag>();
                        // The link counts as existing only when CustomerId on the fetched row is
                        // positive.
                        if (!(existingCustomerTag?.CustomerId > 0))
                        {
                            var inserted = db.CustomerTags.Insert(new CustomerEntityTag
                                {
                                    CustomerId = customerTag.CustomerId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingCustomerTag = await db.CustomerTags
                                    .Query<CustomerEntityTag>(
                                        "TagId = @tagId and CustomerId = @customerId")
                                    .Params(new
                                        { tagId = systemEntityTag.Id, customerId = customerTag.CustomerId })
                                    .FetchAsync<CustomerEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            await db.CustomerTags.FullQuery<CustomerEntityTag>(
                                    "update Tags_Customers set weight = weight + 0.01  where tagId=@tagId and customerId = @customerId")
                                .Params(new
                                    { tagId = systemEntityTag.Id, customerId = customerTag.CustomerId })
                                .ExecuteAsync();
                        }

                        // Returns the customer link row instead of the Tags row, or null after a
                        // failed insert.
                        result = existingCustomerTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingCustomerTag));
                    }
                    else if (tag is ProjectEntityTag projectTag)
                    {
                        // Project branch: the same pattern, keyed on ProjectId.
                        var existingProjectTag =
                            await db.ProjectTags
                                .Query<ProjectEntityTag>(
                                    "TagId = @tagId and ProjectId = @projectId")
                                .Params(new
                                    { tagId = systemEntityTag.Id, projectId = projectTag.ProjectId })
                                .FetchAsync<ProjectEntityTag>();
                        // The link counts as existing only when ProjectId on the fetched row is
                        // positive.
                        if (!(existingProjectTag?.ProjectId > 0))
                        {
                            var inserted = db.ProjectTags.Insert(new ProjectEntityTag
                                {
                                    ProjectId = projectTag.ProjectId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingProjectTag = await db.ProjectTags
                                    .Query<ProjectEntityTag>(
                                        "TagId = @tagId and ProjectId = @projectId")
                                    .Params(new
                                        { tagId = systemEntityTag.Id, projectId = projectTag.ProjectId })
                                    .FetchAsync<ProjectEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            await db.ProjectTags.FullQuery<ProjectEntityTag>(
                                    "update Tags_Projects set weight = weight + 0.01  where tagId=@tagId and projectId = @projectId")
                                .Params(new
                                    { tagId = systemEntityTag.Id, projectId = projectTag.ProjectId })
                                .ExecuteAsync();
                        }

                        result = existingProjectTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingProjectTag));
                    }
                    else if (tag is TaskEntityTag taskTag)
                    {
                        // Task branch: the same pattern, keyed on TaskId.
                        var existingTaskTag =
                            await db.TaskTags
                                .Query<TaskEntityTag>("TagId = @tagId and taskId = @taskId")
                                .Params(new { tagId = systemEntityTag.Id, taskId = taskTag.TaskId })
                                .FetchAsync<TaskEntityTag>();
                        // The link counts as existing only when TaskId on the fetched row is
                        // positive.
                        if (!(existingTaskTag?.TaskId > 0))
                        {
                            var inserted = db.TaskTags.Insert(new TaskEntityTag
                                {
                                    TaskId = taskTag.TaskId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingTaskTag = await db.TaskTags
                                    .Query<TaskEntityTag>("TagId = @tagId and taskId = @taskId")
                                    .Params(new { tagId = systemEntityTag.Id, taskId = taskTag.TaskId })
                                    .FetchAsync<TaskEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            await db.TaskTags.FullQuery<TaskEntityTag>(
                                    "update Tags_Tasks set weight = weight + 0.01  where tagId=@tagId and taskId = @taskId")
                                .Params(new { tagId = systemEntityTag.Id, taskId = taskTag.TaskId })
                                .ExecuteAsync();
                        }

                        result = existingTaskTag;
                        // Unlike the other branches, the task link is converted with
                        // ToIndexedEntityTag before it is queued for indexing.
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingTaskTag.ToIndexedEntityTag()));
                    }
                    else if (tag is SiteContentEntityTag siteContentTag)
                    {
                        // Site content branch: the same pattern, keyed on SiteContentId.
                        var existingSiteContentTag =
                            await db.SiteContentTags
                                .Query<SiteContentEntityTag>(
                                    "TagId = @tagId and siteContentId = @siteContentId")
                                .Params(new
                                {
                                    tagId = systemEntityTag.Id, siteContentId = siteContentTag.SiteContentId
                                })
                                .FetchAsync<SiteContentEntityTag>();
                        // The link counts as existing only when SiteContentId on the fetched row
                        // is positive.
                        if (!(existingSiteContentTag?.SiteContentId > 0))
                        {
                            var inserted = db.SiteContentTags.Insert(new SiteContentEntityTag
                                {
                                    SiteContentId = siteContentTag.SiteContentId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingSiteContentTag = await db.SiteContentTags
                                    .Query<SiteContentEntityTag>(
                                        "TagId = @tagId and siteContentId = @siteContentId")
                                    .Params(new
                                    {
                                        tagId = systemEntityTag.Id, siteContentId = siteContentTag.SiteContentId
                                    })
                                    .FetchAsync<SiteContentEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            await db.SiteContentTags.FullQuery<SiteContentEntityTag>(
                                    "update Tags_SiteContents set weight = weight + 0.01  where tagId=@tagId and siteContentId = @siteContentId")
                                .Params(new
                                {
                                    tagId = systemEntityTag.Id, siteContentId = siteContentTag.SiteContentId
                                })
                                .ExecuteAsync();
                        }

                        result = existingSiteContentTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingSiteContentTag));
                    }
                    else if (tag is SiteProductEntityTag siteProductTag)
                    {
                        // Site product branch: the same pattern, keyed on SiteProductId.
                        var existingSiteProductTag =
                            await db.SiteProductTags
                                .Query<SiteProductEntityTag>(
                                    "TagId = @tagId and siteProductId = @siteProductId")
                                .Params(new
                                    { tagId = systemEntityTag.Id, siteProductId = siteProductTag.SiteProductId })
                                .FetchAsync<SiteProductEntityTag>();
                        // Here existence is judged by a positive TagId on the fetched row, not by
                        // the owner id as in the other branches.
                        if (!(existingSiteProductTag?.TagId > 0))
                        {
                            var inserted = db.SiteProductTags.Insert(new SiteProductEntityTag
                                {
                                    SiteProductId = siteProductTag.SiteProductId,
                                    TagId = systemEntityTag.Id
                                }, grabKey: false)
                                .ExecuteAsync();
                            if (await inserted > 0)
                                existingSiteProductTag = await db.SiteProductTags
                                    .Query<SiteProductEntityTag>(
                                        "TagId = @tagId and siteProductId = @siteProductId")
                                    .Params(new
                                    {
                                        tagId = systemEntityTag.Id, siteProductId = siteProductTag.SiteProductId
                                    })
                                    .FetchAsync<SiteProductEntityTag>();
                        }
                        else if (popTagWeight)
                        {
                            // Raises the existing site-product link's weight by 0.01 when
                            // popTagWeight is true.
                            await db.SiteProductTags.FullQuery<SiteProductEntityTag>(
                                    "update Tags_SiteProducts set weight = weight + 0.01  where tagId=@tagId and siteProductId = @siteProductId")
                                .Params(new
                                {
                                    tagId = systemEntityTag.Id, siteProductId = siteProductTag.SiteProductId
                                })
                                .ExecuteAsync();
                        }

                        result = existingSiteProductTag;
                        ThreadUtils.RunInBackgroundAndForget(
                            PlatformIndex.IndexItAsync(existingSiteProductTag));
                    }
                }

                // Commits only when no existingDb was passed. Under a caller's DbCentre, as in
                // UpdateEntityTagsAsync, the transaction opened here is disposed uncommitted and
                // the caller commits its own after all tags are populated.
                if (existingDb == null) transaction.Commit();
            }
            finally
            {
                // Runs whether the body finished or threw, so Commit is skipped when any query
                // fails.
                transaction?.Dispose();
            }
        }
        finally
        {
            // Disposed on every call that passes the name check, including calls that used
            // existingDb, because ownDb is created unconditionally.
            ownDb.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Reads the link rows for one entity, or with isOwnerId for every entity under an account or
    /// site, and returns them as TC. TC must be the concrete collection for tagOwnerType, for
    /// example LeadEntityTagCollection for Lead, because the `as TC` casts yield null otherwise. A
    /// non-positive id returns an empty TC without touching the database or the index.
    /// </summary>
    public static async Task<TC> GetEntityTagsAsync<T, TC>(
        EntityTagOwnerType tagOwnerType,
        long ownerEntityId,
        bool isOwnerId = false,
        bool skipCache = false
    )
        where T : BaseEntity, ITag
        where TC : BaseEntityCollection<T>
    {
        // Ids of zero or less skip to the empty collection returned at the end.
        if (ownerEntityId > 0)
        {
            // The index name comes from the collection type, and the same name is used for both
            // the delete and the re-index below.
            var esIndexName = PlatformIndex.FindDefaultSearchIndexName(typeof(TC));
            using var db = new DbCentre();
            // sql filters on the entity itself, while sqlByOwnerId filters through a subquery on
            // the parent table. ownerEntityId is therefore an entity id in one mode and an account
            // or site id in the other.
            var sql = string.Empty;
            var sqlByOwnerId = string.Empty;
            // Starts as an empty TC, so an owner with no links returns an empty collection rather
            // than null.
            TC dbResult = Activator.CreateInstance<TC>();
            // Collects the documents to re-add after the old ones are deleted. It stays empty in
            // isOwnerId mode.
            var indexedEntityResult = new IndexedEntityTagCollection();

            // Each case sets both filters, chooses one by isOwnerId, fetches into that type's
            // collection and fills indexedEntityResult.
            switch (tagOwnerType)
            {
                case EntityTagOwnerType.Lead:
                    // Example: Lead with ownerEntityId 42 and isOwnerId false queries leadId = 42.
                    // With isOwnerId true it reads the tags of every lead whose ownerAccountId is
                    // 42.
                    sql = " leadId = @ownerEntityId";
                    sqlByOwnerId = "leadId in (select id from leads where ownerAccountId=@ownerEntityId)";
                    var leadTags = await db.LeadTags.Query<LeadEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<LeadEntityTagCollection>();
                    // A null or empty fetch leaves dbResult as the empty TC created above.
                    if (leadTags?.Count > 0)
                    {
                        dbResult = leadTags as TC;
                        // Only single-entity reads are queued for indexing.
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(leadTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.Product:
                    sql = " productId = @ownerEntityId";
                    // Products are scoped by accountId, whereas leads, tasks, targets and
                    // customers use ownerAccountId.
                    sqlByOwnerId = "productId in (select id from products where accountId = @ownerEntityId)";
                    var productTags = await db.ProductTags.Query<ProductEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<ProductEntityTagCollection>();
                    if (productTags?.Count > 0)
                    {
                        dbResult = productTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(productTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;

                case EntityTagOwnerType.Project:
                    sql = " projectId = @ownerEntityId";
                    sqlByOwnerId = " projectId in (select id from projects where accountId = @ownerEntityId)";
                    var projectTags = await db.ProjectTags.Query<ProjectEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<ProjectEntityTagCollection>();
                    if (projectTags?.Count > 0)
                    {
                        dbResult = projectTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(projectTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.Task:
                    sql = " taskId = @ownerEntityId";
                    sqlByOwnerId = " taskId in (select id from tasks where ownerAccountId = @ownerEntityId)";
                    var taskTags = await db.TaskTags.Query<TaskEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<TaskEntityTagCollection>();
                    if (taskTags?.Count > 0)
                    {
                        dbResult = taskTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(taskTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.SiteContent:
                    sql = " siteContentId = @ownerEntityId";
                    // Site contents and site products are scoped by siteId, so in isOwnerId mode
                    // ownerEntityId is a site id here.
                    sqlByOwnerId = " siteContentId in (select id from OSiteContents where siteId = @ownerEntityId)";

                    var siteContentTags = await db.SiteContentTags
                        .Query<SiteContentEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<SiteContentEntityTagCollection>();
                    if (siteContentTags?.Count > 0)
                    {
                        dbResult = siteContentTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(siteContentTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.SiteProduct:
                    sql = " siteProductId = @ownerEntityId";
                    // The site-product subquery reads ids from a view rather than a table.
                    sqlByOwnerId =
                        " siteProductId in (select id from vw_OSiteProducts_2023 where siteId = @ownerEntityId)";
                    var siteProductTags = await db.SiteProductTags
                        .Query<SiteProductEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<SiteProductEntityTagCollection>();
                    if (siteProductTags?.Count > 0)
                    {
                        dbResult = siteProductTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(siteProductTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.Target:
                    sql = " targetId = @ownerEntityId";
                    sqlByOwnerId = " targetId in (select id from targets where ownerAccountId = @ownerEntityId)";

                    var targetTags = await db.TargetTags.Query<TargetEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<TargetEntityTagCollection>();
                    if (targetTags?.Count > 0)
                    {
                        dbResult = targetTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(targetTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                case EntityTagOwnerType.Customer:
                    sql = " customerId = @ownerEntityId";
                    sqlByOwnerId = " customerId in (select id from customers where ownerAccountId = @ownerEntityId)";
                    var customerTags = await db.CustomerTags
                        .Query<CustomerEntityTag>(isOwnerId ? sqlByOwnerId : sql)
                        .Params(new { ownerEntityId })
                        .FetchAsync<CustomerEntityTagCollection>();
                    if (customerTags?.Count > 0)
                    {
                        dbResult = customerTags as TC;
                        if (isOwnerId == false)
                            indexedEntityResult.AddRange(customerTags.Select(item => item.ToIndexedEntityTag()));
                    }

                    break;
                default:
                    // Owner types without a case are rejected before the index is touched.
                    throw new ArgumentOutOfRangeException(nameof(tagOwnerType), tagOwnerType, null);
            }

            // Delete previous existing cache from elastic search
            if (OeCore.Instance.ElasticSearchEnabled)
                await OeCore.Instance.Elastic.DeleteByQueryAsync<IndexedEntityTag>(q => q
                    .Index(esIndexName)
                    .Query(q1 => q1.Term(m => m.SearchIndexId, ownerEntityId.ToString()))
                );
            // The delete above removes documents whose SearchIndexId equals ownerEntityId as text,
            // and then each collected item is indexed one at a time, awaited in order. Links that
            // no longer exist therefore drop out of the index. For an owner with no links, or in
            // isOwnerId mode, the delete still runs but nothing is re-added.
            foreach (var item in indexedEntityResult)
                await PlatformIndex.IndexItAsync(item, esIndexName);
            // Null when TC does not match the collection type fetched for tagOwnerType.
            return dbResult;
        }

        return Activator.CreateInstance<TC>();
    }

    /// <summary>
    /// Makes the stored links for one owner match tags, matching incoming tags to existing links by
    /// TagId. It returns a fresh read through GetEntityTagsAsync, which also refreshes the index. A
    /// null tags argument against existing links removes every one of them.
    /// </summary>
    public static async Task<TC> UpdateEntityTagsAsync<T, TC>(
        EntityTagOwnerType ownerType,
        long ownerEntityId,
        IEnumerable<T> tags
    )
        where T : BaseEntity, ITag
        where TC : BaseEntityCollection<T>
    {
        // This read also re-indexes the owner's current links before any change is made.
        var existingTags = await GetEntityTagsAsync<T, TC>(ownerType, ownerEntityId);
        // Replacing null with an empty collection means every existing link lands in removalList
        // below.
        if (tags == null) tags = [];
        // With no existing links every tag is an insert. Each tag goes through PopulateTagAsync on
        // its own DbCentre and transaction, committed per tag, with weights raised for reused
        // names.
        if (X.EnumeratorIsNullOrEmpty(existingTags))
        {
            foreach (var tag in tags) await PopulateTagAsync(tag);
        }
        else
        {
            // removalList and appendingList are lazy queries, evaluated when enumerated inside the
            // try below, and tags is enumerated once per existing row. Example: existing TagIds
            // {1, 2} and incoming {2, 3} put the link with TagId 1 in removalList.
            var removalList = existingTags.Where(item => tags.Count(t => t.TagId == item.TagId) <= 0);
            // appendingList holds incoming tags whose TagId matches an existing link under a
            // different Name. Existing TagId 2 "red" with incoming TagId 2 "crimson" has its old
            // link deleted, so PopulateTagAsync can link the name "crimson" instead. The delete
            // builds its table from the enum, so Lead gives Tags_Leads and LeadId.
            var appendingList = tags.Where(item =>
                existingTags.Count(t => t.TagId == item.TagId && t.Name != item.Name) > 0);
            // One DbCentre serves the deletes below and every PopulateTagAsync call, and its
            // transaction is committed once after all of them.
            using var dbContext = new DbCentre();
            var transaction = await dbContext.GetDbTransactionAsync();
            // Remove any tags that are missing in items
            try
            {
                // Each delete keys on both the link's TagId and its owner id. A row whose runtime
                // type does not match ownerType is skipped without error.
                foreach (var tag in removalList)
                    if (ownerType == EntityTagOwnerType.SiteContent && tag is SiteContentEntityTag siteContentTag)
                        await dbContext.SiteContentTags.Delete(new
                        {
                            tagId = siteContentTag.TagId,
                            siteContentId = siteContentTag.SiteContentId
                        }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.SiteProduct && tag is SiteProductEntityTag siteProductTag)
                        await dbContext.SiteProductTags.Delete(new
                        {
                            tagId = siteProductTag.TagId,
                            siteProductId = siteProductTag.SiteProductId
                        }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Lead && tag is LeadEntityTag leadTag)
                        await dbContext.LeadTags.Delete(new
                            { tagId = leadTag.TagId, leadId = leadTag.LeadId }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Product && tag is ProductEntityTag productTag)
                        await dbContext.ProductTags.Delete(new
                            { tagId = productTag.TagId, productId = productTag.ProductId }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Project && tag is ProjectEntityTag projectTag)
                        await dbContext.ProjectTags.Delete(new
                            { tagId = projectTag.TagId, projectId = projectTag.ProjectId }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Task && tag is TaskEntityTag taskTag)
                        await dbContext.TaskTags.Delete(new { tagId = taskTag.TagId, taskId = taskTag.TaskId })
                            .ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Customer && tag is CustomerEntityTag customerTag)
                        await dbContext.CustomerTags.Delete(new
                            { tagId = customerTag.TagId, customerId = customerTag.CustomerId }).ExecuteAsync();
                    else if (ownerType == EntityTagOwnerType.Target && tag is TargetEntityTag targetTag)
                        await dbContext.TargetTags.Delete(new
                            { tagId = targetTag.TagId, targetId = targetTag.TargetId }).ExecuteAsync();

                // Update any tags if there are changes in name

                foreach (var tag in appendingList)
                    await dbContext.Tags.FullQuery(
                            $"delete from Tags_{ownerType}s where tagId = @tagId and {ownerType}Id = @ownerEntityId")
                        .Params(new { tagId = tag.TagId, ownerEntityId }).ExecuteAsync();
                // Create
                foreach (var tag in tags) await PopulateTagAsync(tag, false, existingDb: dbContext);

                // Reached only after every delete and populate has finished. PopulateTagAsync does
                // not commit because existingDb is passed, and popTagWeight false keeps links that
                // are merely kept from gaining weight.
                transaction.Commit();
            }
            finally
            {
                // Runs even when a delete or populate throws, in which case Commit has not been
                // called.
                transaction.Dispose();
            }
        }

        // Returns the stored state and re-indexes it, so the result reflects the inserts and
        // deletes performed rather than the input collection.
        return await GetEntityTagsAsync<T, TC>(ownerType, ownerEntityId);
    }
}

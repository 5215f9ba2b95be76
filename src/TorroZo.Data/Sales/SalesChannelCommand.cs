/*
 * Reads, creates, updates and lists sales channels through DbCentre, using PlatformIndex as a read
 * cache. Create and update run inside a transaction, then re-read the saved row with the cache
 * bypassed and queue a job for the channel's associated site. Creating a promoter channel can also
 * insert a new default tier price group and move an account's existing ungrouped prices into it,
 * queuing one product job per moved product. The default-channel method first creates an in-store
 * customer and primary contact. GetSalesChannelAsync is the shared reader that the write methods
 * return through.
 */
using Dapper;
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Common.Customers;
using TorroZo.Common.Inventory;
using TorroZo.Common.Payments;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Common.Sites;
using TorroZo.Common.Users;
using TorroZo.Common.Workflows;
using TorroZo;
using System.Buffers;
using System.Data;
using TorroZo.Data.Accounts;
using TorroZo.Data.Customers;
using TorroZo.Data.Payments;
using TorroZo.Data.Users;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;
using TorroZo.Restme.Utils;

namespace TorroZo.Data.Sales;

public class SalesChannelCommand
{
    #region Request Execution Methods

    /// <summary>
    /// Returns null for a non-positive id or a row that is not found. Unless skipCache is set, the
    /// index is tried first. On a miss, the row is read through existingDb if given, otherwise
    /// through a local DbCentre, and is then indexed.
    /// </summary>
    public static async Task<SalesChannel?> GetSalesChannelAsync(long channelId
        , DbCentre existingDb = null
        , bool skipCache = false
    )
    {
        SalesChannel channel = null;
        if (channelId <= 0) return null;
        if (!skipCache)
        {
            channel = await PlatformIndex.GetFromIndexAsync<SalesChannel>(channelId);
        }

        // A cached value counts only if its Id equals the request, so a null or mismatched entry
        // falls through to the database.
        if (channel?.Id == channelId)
        {
            return channel;
        }

        using DbCentre db = new DbCentre();
        channel = await (existingDb ?? db).SalesChannels
            .Query($"Id = @{nameof(channelId)}")
            .Params(new { channelId })
            .FetchAsync();
        // Only a row whose Id matches is indexed, so a missing channel never enters the index.
        if (channel?.Id == channelId)
        {
            await channel.IndexItAsync();
        }

        return channel;
    }

    /// <summary>
    /// Returns null unless AccountId is positive and Name is non-empty. The channel is forced to
    /// Active with the current UTC creation time before insert.
    /// </summary>
    public static async Task<SalesChannel?> CreateNewSalesChannelAsync(SalesChannel channel)
    {
        if (!(channel?.AccountId > 0) || !channel.Name.IsNotNullOrEmpty()) return null;
        using DbCentre db = new DbCentre();
        using IDbTransaction? trans = await db.GetDbTransactionAsync();

        channel.Status = EntityStatus.Active;
        channel.CreatedOnUtc = DateTime.UtcNow;
        var migratedProductIds = new List<long>();
        // Runs only for a promoter channel whose mapping method is CreateNew. The new default
        // group's id becomes the channel's DefaultPriceGroupId.
        if (channel.IsPromoterChannel && channel.PromoterPriceGroupMappingMethod == PromoterPriceGroupMappingMethod.CreateNew)
        {
            var newPriceGroup = new TierPriceGroup()
            {
                Name = channel.PromoterMappingPriceGroupName,
                AccountId = channel.AccountId,
                Status = EntityStatus.Active,
                IsDefault = true
            };
            var newGroupId = await db.TierPriceGroups
                .Insert(newPriceGroup)
                .ExecuteInsertAsync();

            // Returning here skips Commit, so nothing written in this transaction is committed.
            if (newGroupId <= 0) return null;
            channel.DefaultPriceGroupId = newGroupId;
            if (channel.MigrateExistPrice)
            {
                // Picks prices of the account's products whose TierPriceGroupId is null.
                var spGetExistsPrices = "select Id,ProductId from TierPrices " +
                                        "where productId in (SELECT [Id] FROM Products where AccountId=@AccountId and TierPriceGroupId is null)";
                var existPriceEntities = await db.TierPrices
                    .FullQuery(spGetExistsPrices)
                    .Params(new { AccountId = newPriceGroup.AccountId })
                    .FetchEnumerableAsync();
                if (existPriceEntities.Count > 0)
                {
                    // For example, prices 5 and 6 for product 9 and price 7 for product 12 give
                    // product ids [9, 12] and the IN list "5,6,7".
                    migratedProductIds = existPriceEntities
                        .Select(p => p.ProductId).Distinct().ToList();
                    var priceIds = string.Join(',', existPriceEntities
                        .Select(p => p.Id).ToArray());

                    spGetExistsPrices = "update TierPrices " +
                                        "set TierPriceGroupId=@TierPriceGroupId " +
                                        "where Id in (" +
                                        priceIds + ")";
                    await db.TierPrices
                        .FullQuery(spGetExistsPrices)
                        .Params(new { TierPriceGroupId = newGroupId })
                        .ExecuteAsync();
                }
            }
        }

        long result = await db.SalesChannels
            .Insert(channel)
            .ExecuteInsertAsync();
        if (result <= 0) return null;
        // Commit comes before the re-read, because GetSalesChannelAsync opens its own DbCentre.
        trans.Commit();
        // skipCache avoids returning a stale index entry; the fresh row is then re-indexed.
        var lastChannel = await GetSalesChannelAsync(result, skipCache: true);
        if (lastChannel?.AssociatedSiteId > 0)
        {
            OeCore.Instance.QueueJob<OSite>(JobQueueType.Custom,
                lastChannel.AssociatedSiteId);
        }

        // Product jobs are queued only after the commit, and only when prices were actually moved.
        if (channel.MigrateExistPrice && migratedProductIds.Count > 0)
        {
            migratedProductIds.ForEach(o => OeCore.Instance.QueueJob<Product>(
                JobQueueType.Custom, o)
            );
        }

        return lastChannel;
        
    }

    /// <summary>
    /// Updates a sales channel, leaving its creation time unchanged.
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="existingDb"></param>
    /// <returns></returns>
    public static async Task<SalesChannel> UpdateSalesChannelAsync(SalesChannel channel, DbCentre existingDb = null)
    {
        // Returns null unless Id is positive and Name is non-empty.
        if (!(channel?.Id > 0) || !channel.Name.IsNotNullOrEmpty()) return null;
        using DbCentre newDb = new DbCentre();

        using IDbTransaction? trans = await newDb.GetDbTransactionAsync();

        // When existingDb is passed, the update runs on it and committing is left to the caller.
        // The local transaction is committed only when existingDb is null.
        var rowEffected = await (existingDb ?? newDb).SalesChannels
            .Update(channel, $"{nameof(channel.Id)} = @Id", null, new[]
            {
                nameof(channel.CreatedOnUtc)
            })
            .ExecuteAsync();
        if (rowEffected > 0)
        {
            if (existingDb == null) trans.Commit();
            // Re-reads through the same existingDb, bypassing the index, so the returned row
            // reflects this update and refreshes the cache.
            var lastChannel = await GetSalesChannelAsync(channel.Id, existingDb, true);
            if (lastChannel?.AssociatedSiteId > 0)
            {
                OeCore.Instance.QueueJob<OSite>(JobQueueType.Custom,
                    lastChannel.AssociatedSiteId);
            }

            return lastChannel;
        }

        // Reached when no row matched the Id.
        return null;
    }

    /// <summary>
    /// Only SalesChannelType.InStore is handled; any other type, including null, yields null.
    /// </summary>
    public static async Task<SalesChannel> CreateDefaultSalesChannelAsync(long accountId
        , SalesChannelType? channelType)
    {
        if (channelType != SalesChannelType.InStore) return null;
        using DbCentre db = new DbCentre();
        using IDbTransaction? trans = await db.GetDbTransactionAsync();
        // The account and its active payment solutions are loaded before the account check. A
        // missing account returns null.
        var account = await AccountCommand.GetAccountAsync(accountId);
        var paymentSolutions = await PaymentSolutionCommand.GetPaymentSolutionsAsync(accountId, status: EntityStatus.Active);
        if (!(account?.Id > 0)) return null;
        // The customer is created through the same DbCentre, with a name translated for the
        // account and the account's default country.
        var defaultCustomer = await CustomerCommand.CreateCustomerAsync(new Customer()
            {
                Name = await OePresetDataTranslator.TranslateAsync("In Store Customer", accountId)
                , Status = EntityStatus.Active
                , BusinessType = CustomerBusinessType.Other
                , CountryId = account.DefaultCountryId
                , OwnerAccountId = accountId
            }, null, db)
            ;
        // Any failed step returns before Commit, so the channel insert never happens without a
        // customer and contact.
        if (!(defaultCustomer?.Id > 0)) return null;
        var contact = await ContactCommand.CreateContactAsync(new Contact()
        {
            FirstName = await OePresetDataTranslator.TranslateAsync("In Store", accountId)
            , LastName = await OePresetDataTranslator.TranslateAsync("Contact", accountId)
            , AssociatedCustomerId = defaultCustomer.Id
            , IsCustomerPrimaryContact = true
            , Status = EntityStatus.Active
            , OwnerAccountId = accountId
        }, db);

        if (!(contact?.Id > 0)) return null;
        // The channel takes currency and country from the account. It takes the first active
        // payment solution, or 0 when there is none, and the new customer as its default.
        SalesChannel channel = new SalesChannel()
        {
            Name = await OePresetDataTranslator.TranslateAsync(
                OeCore.DefaultNames.Sales.DefaultSalesChannelName(SalesChannelType.InStore), accountId),
            AccountId = accountId,
            Status = EntityStatus.Active,
            ChannelType = SalesChannelType.InStore,
            CreatedOnUtc = DateTime.UtcNow,
            DefaultCurrencyId = account.DefaultCurrencyId,
            DefaultCountryId = account.DefaultCountryId,
            StockOperationType = StockOperationType.ProductOut,
            DefaultPaymentSolutionId = paymentSolutions.FirstOrDefault()?.Id ?? 0,
            DefaultCustomerId = defaultCustomer.Id
        };
        long result = await db.SalesChannels
            .Insert(channel)
            .ExecuteInsertAsync();
        if (result > 0)
        {
            trans.Commit();
            return await GetSalesChannelAsync(result, skipCache: true);
        }

        return null;
    }

    /// <summary>
    /// Builds the WHERE clause from the filter fields that are set. Each condition is ANDed onto
    /// "1=1", and the values are bound as parameters.
    /// </summary>
    public static async Task<SalesChannelCollection> GetSalesChannelsAsync(SalesChannelSearchFilter filter)
    {
        using DbCentre db = new DbCentre();
        string whereClause = "1=1";
        if (filter.AccountId > 0) whereClause += " and accountId = @AccountId";
        if (filter.ChannelCategoryId > 0) whereClause += " and channelCategoryId = @ChannelCategoryId";

        // Matches the keyword anywhere in the name; the keyword itself stays a bound parameter.
        if (filter.NameKeywords.IsNotNullOrEmpty())
            whereClause += " and name like '%'+@NameKeywords+'%'";

        // Without a Status filter only rows with status 10 are returned. The null Status parameter
        // is then unused.
        if (filter.Status != null) whereClause += " and status = @Status";
        else whereClause += " and status = 10";

        if (filter.ChannelTypes != null && filter.ChannelTypes.Length > 0)
        {
            // Enum values are written into the SQL as integers, so types with values 1 and 3 give
            // "channelType in (1,3)".
            var lastChannelTypes = string.Join(',', filter.ChannelTypes.Select(p => ((int)p)));
            whereClause += $" and channelType in ({lastChannelTypes})";
        }

        var query = db.SalesChannels.Query(whereClause);
        // Paging applies only when PageIndex >= 0 and PageSize > 0, ordered by id descending.
        // Otherwise every matching row is returned.
        if (filter.PageIndex >= 0 && filter.PageSize > 0) query = query.Paginated(filter.PageIndex, filter.PageSize, "id desc");
        return await query
            .Params(new
            {
                filter.AccountId
                , filter.ChannelCategoryId
                , filter.NameKeywords
                , filter.Status
            })
            .FetchAsync<SalesChannel, SalesChannelCollection>();
    }

    #endregion
}

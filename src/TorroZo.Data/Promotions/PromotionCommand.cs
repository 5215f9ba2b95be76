/*
 * Lists, reads, creates and updates promotions for an account. Listing composes a where clause
 * from the filter fields, runs it paged, and then fills in display names for the rows on that
 * page. It does this with one query per related kind (sites, sales channels, shipping methods,
 * countries, payment solutions), each over that kind's distinct ids. Create and update first run a
 * duplicate-name check inside a transaction on the same connection. A successful update also
 * queues a PromotionCheckAfterUpdate job for the promotion's id after committing.
 */
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Common.Promotions;
using TorroZo.Common.Sales;
using TorroZo.Common.Shipping;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Promotions;

public class PromotionCommand
{
    public static async Task<PromotionCollection> GetPromotionsAsync(PromotionFilter filter)
    {
        // Without a positive AccountId an empty collection is returned and no connection is
        // opened.
        if(filter.AccountId<=0)
            return new PromotionCollection();

        using DbCentre db = new ();
        var condition = " AccountId=@accountId";
        if (filter.ActiveOnly)
        {
            condition += " and Status = 10";
        }
        // ISNULL lets promotions with no SiteId match any requested site, so account-wide
        // promotions are listed along with site-specific ones; the channel, country, payment and
        // shipping checks below do the same.
        if (filter.SiteId > 0) condition += " and ISNULL(SiteId,@siteId) = @siteId";
        if (filter.SalesChannelId > 0) condition += " and ISNULL(SalesChannelId,@salesChannelId) = @salesChannelId";
        // A null PromotionType means any type.
        if (filter.PromotionType != null)
        {
            condition += " and PromotionType = @promotionType";
        }
        if (filter.AssociatedProductId > 0)
        {
            // A promotion qualifies when at least one active (Status 10) criterion row links it to
            // the product; the variant and customer group checks are joined with and, so each
            // needs its own matching criterion.
            condition += " and (select count(Id) from Promotions_Criteria v " +
                         " where Promotions.Id = v.PromotionId and v.AssociatedProductId = @associatedProductId and v.Status = 10)>0";
        }
        if (filter.AssociatedProductVariantId > 0)
        {
            condition += " and (select count(Id) from Promotions_Criteria v " +
                         " where Promotions.Id = v.PromotionId and v.AssociatedProductVariantId =@associatedProductVariantId and v.Status = 10)>0";
        }
        if (filter.AssociatedCustomerGroupId > 0)
        {
            condition += " and (select count(Id) from Promotions_Criteria v" +
                         " where Promotions.Id = v.PromotionId and v.associatedCustomerGroupId=@associatedCustomerGroupId and v.Status = 10)>0";
        }
        if (filter.StartFromUtc.IsValidSqlDateTime() || filter.EndOnUtc.IsValidSqlDateTime())
        {
            // The promotion must start no later than the given start and end no earlier than the
            // given end, a null bound counting as open. With a filter of day 1 to day 10, a
            // promotion running day 0 to day 20 matches, but one starting on day 5 does not.
            if (filter.StartFromUtc.IsValidSqlDateTime())
                condition += " and ISNULL(StartFromUtc, @startFromUtc)<=@startFromUtc";
            if (filter.EndOnUtc.IsValidSqlDateTime())
                condition += " and ISNULL(EndOnUtc, @endOnUtc)>=@endOnUtc";
        }
        if (filter.AssociatedCountryId > 0)
            condition += " and ISNULL(CountryId,@associatedCountryId)=@associatedCountryId";
        if (filter.AssociatedPaymentSolutionId > 0)
            condition += " and ISNULL(PaymentSolutionId, @associatedPaymentSolutionId) = @associatedPaymentSolutionId";
        if (filter.AssociatedShippingMethodId > 0)
            condition += " and ISNULL(ShippingMethodId,@associatedShippingMethodId) = @associatedShippingMethodId";
        
        // Matches names containing the keyword anywhere.
        if (filter.NameKeywords.IsNotNullOrEmpty()) condition += " and Name like '%'+@NameKeywords+'%'";
        // Only one of these cases applies. An active promotion must have Status 10 with now inside
        // its window. An expired one needs an end before now, so a null end never counts as
        // expired.
        if (filter.CondComplex == ConditionComplex.CurrentlyActive)
            condition += " and (Status=10 and ISNULL(StartFromUtc, sysutcdatetime())<=sysutcdatetime() and ISNULL(EndOnUtc,sysutcdatetime())>=sysutcdatetime())";
        else if(filter.CondComplex ==ConditionComplex.CurrentlyExpired)
            condition += " and (Status=10 and ISNULL(EndOnUtc,sysutcdatetime())<sysutcdatetime())";
        else if(filter.CondComplex ==ConditionComplex.RequiresPromotionCode)
            condition += " and (Status=10 and RequirePromotionCode=1)";
        
        var order = " id desc";
        var ret = await db.Promotions.Query(condition)
            .Params(filter)
            .Paginated(filter.PageIndex, filter.PageSize, order)
            .FetchAsync<PromotionCollection>();
        // Names are filled in only when the query found records.
        if(ret.TotalRecordsCount>0)
        {
            var sites = new OSiteCollection();
            // Ids come only from the current page and are de-duplicated; when none are set, the
            // query for that kind is skipped and its collection stays empty.
            var siteIds = ret.Where(p => p.SiteId > 0).Select(p=>p.SiteId).Distinct().ToArray();
            if(siteIds.Length>0)
            {
                // The numeric ids are joined with commas into an IN list.
                sites = await db.OSites.FullQuery("select * from OSites where id in ("+string.Join(',',siteIds)+")").FetchAsync<OSiteCollection>();
            }
            var salesChannels = new SalesChannelCollection();
            var channelIds = ret.Where(p => p.SalesChannelId > 0).Select(p => p.SalesChannelId).Distinct().ToArray();
            if(channelIds.Length>0)
            {
                salesChannels = await db.SalesChannels.FullQuery("select * from SalesChannels where id in ("+string.Join(',',channelIds)+")").FetchAsync<SalesChannelCollection>();
            }
            var shippingMethods = new ShippingMethodCollection();
            var methodIds = ret.Where(p => p.ShippingMethodId > 0).Select(p => p.ShippingMethodId).Distinct().ToArray();
            if (methodIds.Length > 0)
            {
                shippingMethods = await db.ShippingMethods.FullQuery("select * from ShippingMethods where id in (" + string.Join(',',methodIds) + ")").FetchAsync<ShippingMethodCollection>();
            }
            var countries = new CountryCollection();
            var countryIds = ret.Where(p => p.CountryId > 0).Select(p => p.CountryId).Distinct().ToArray();
            if (countryIds.Length > 0)
            {
                countries = await db.Countries.FullQuery("select * from Countries where id in (" + string.Join(',',countryIds) + ")").FetchAsync<CountryCollection>();
            }
            var paymentSolutions = new PaymentSolutionCollection();
            var solutionIds = ret.Where(p => p.PaymentSolutionId > 0).Select(p => p.PaymentSolutionId).Distinct().ToArray();
            if (solutionIds.Length > 0)
            {
                paymentSolutions = await db.PaymentSolutions.FullQuery("select * from PaymentSolutions where id in (" + string.Join(',',solutionIds) + ")").FetchAsync<PaymentSolutionCollection>();
            }
            // Each promotion's related id is looked up in the fetched collection. Payment
            // solutions supply DisplayName, and the other kinds supply Name.
            foreach (var item in ret)
            {
                // An empty collection means no row on the page had that id, so the lookup is
                // skipped.
                if (sites.Count > 0)
                {
                    if (item.SiteId > 0)
                    {
                        var site = sites.First(p => p.Id == item.SiteId);
                        item.SiteName = site.Name;
                    }
                }
                if (salesChannels.Count > 0)
                {
                    if (item.SalesChannelId > 0)
                    {
                        var channel = salesChannels.First(p => p.Id == item.SalesChannelId);
                        item.SalesChannelName = channel.Name;
                    }
                }
                if (shippingMethods.Count > 0)
                {
                    if (item.ShippingMethodId > 0)
                    {
                        var method = shippingMethods.First(p => p.Id == item.ShippingMethodId);
                        item.ShippingMethodName = method.Name;
                    }
                }
                if (paymentSolutions.Count > 0)
                {
                    if (item.PaymentSolutionId > 0)
                    {
                        var paymentSolution = paymentSolutions.First(p => p.Id == item.PaymentSolutionId);
                        item.PaymentSolutionName = paymentSolution.DisplayName;
                    }
                }
                if (countries.Count >0)
                {
                    if (item.CountryId > 0)
                    {
                        var country = countries.First(p => p.Id == item.CountryId);
                        item.CountryName = country.Name;
                    }
                }
            }
        }
        
        return ret;
    }

    public static async Task<Promotion> GetPromotionAsync(long promotionId)
    {
        // Non-positive ids return null without a query.
        if (promotionId <= 0)
            return null;
        using DbCentre db = new ();
        return await db.Promotions
            .Query("Id = @promotionId")
            .Params(new {promotionId})
            .FetchAsync<Promotion>();
    }

    /// <summary>
    /// Throws when another promotion in the same account has the same Name. When Id is set, that
    /// row is excluded, so an update that keeps its own name passes.
    /// </summary>
    private static void SaveCheck(Promotion model, DbCentre db)
    {
        var filter = " Name=@Name and AccountId=@AccountId";
        if (model.Id > 0)
        {
            filter += " and Id!=@Id";
        }

        var exist = db.Promotions.Query(filter).Params(new {model.Name, model.AccountId, model.Id}).FetchAsync().Result;
        if (exist != null)
        {
            throw new TorroZoException("Error, The same name promotion has exist.");
        }
    }

    public static async Task<Promotion> CreatePromotion(Promotion promotion)
    {
        // A null promotion, a non-positive AccountId or an empty Name returns null with no
        // database work; Status is forced to Active before the insert.
        if (promotion?.AccountId > 0 && promotion.Name.IsNotNullOrEmpty())
        {
            promotion.Status = EntityStatus.Active;
            using DbCentre db = new();
            using var transaction = await db.GetDbTransactionAsync();
            
            SaveCheck(promotion,db);
            var id = await db.Promotions.Insert(promotion,true).ExecuteInsertAsync();
            // The generated id is copied back and the transaction is committed only when it is
            // positive.
            if(id>0)
            {
                promotion.Id = id;
                transaction.Commit();
                return promotion;
            }
        }
        return null;
    }

    public static async Task<Promotion> UpdatePromotion(Promotion promotion)
    {
        using DbCentre db = new ();
        using var transaction = await db.GetDbTransactionAsync();
        SaveCheck(promotion,db);
        
        var ret = await db.Promotions.Update(promotion)
            .Where("Id=@Id")
            .ExecuteAsync();
        if (ret>0)
        {
            transaction.Commit();
            // The job is queued only after a successful commit, keyed by the promotion's id.
            OeCore.Instance.QueueJob<Promotion>(JobQueueType.PromotionCheckAfterUpdate, promotion.Id);
            return promotion;
        }
        // When no row matched the Id, null is returned and the transaction is disposed
        // uncommitted.
        return null;
    }
}

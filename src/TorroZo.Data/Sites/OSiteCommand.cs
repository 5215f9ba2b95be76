/*
 * Reads, writes and caches sites and a per-site bundle of storefront data. Single-site reads try
 * the platform index first and fall back to the database. Writes run in a database transaction,
 * commit, queue a SiteNavigationItem job and then re-read the site with the cache skipped.
 * RebuildSiteCacheAsync gathers the site, its active navigation items, countries, languages,
 * shipping methods, payment solutions and root domains into one OSiteCache, and indexes both the
 * site and that bundle. GetSiteCacheAsync and GetSiteCacheByFqdnAsync read the bundle back, by
 * site id or by host name through an Elasticsearch terms query.
 */
using Nest;
using TorroZo.Common.Sites;
using TorroZo.Common.Workflows;

namespace TorroZo.Data.Sites;

public class OSiteCommand
{
    /// <summary>
    /// Returns null for a non-positive id. An index hit counts only when its Id is positive.
    /// Otherwise, or when skipCache is true, the row is read from the database and returned as is,
    /// without being written back to the index here.
    /// </summary>
    public static async Task<OSite> GetOSiteAsync(long siteId, bool skipCache = false)
    {
        if (siteId <= 0)
        {
            return null;
        }

        var searchedOSite = !skipCache
            ? await PlatformIndex.GetFromIndexAsync<OSite>(siteId)
            : null;
        if (searchedOSite != null && searchedOSite.Id > 0)
        {
            return searchedOSite;
        }

        using var db = new DbCentre();
        return await db.OSites.Query("Id=@Id")
            .Params(new { Id = siteId })
            .FetchAsync<OSite>();
    }

    /// <summary>
    /// Builds the filter from the optional status and account id. The status defaults to Active, so
    /// a caller must pass null explicitly to list sites of every status.
    /// </summary>
    public static async Task<OSiteCollection> GetSitesAsync(int pageIndex, int pageSize, long accountId,
        EntityStatus? status = EntityStatus.Active)
    {
        using var db = new DbCentre();
        var whereConditions = status.HasValue
            ? " Status = @EntityStatus"
            : "";
        if (accountId > 0)
        {
            whereConditions += " and accountId=@AccountId";
        }

        // With status null and an account given, the string is " and accountId=@AccountId".
        // Dropping its first four characters leaves " accountId=@AccountId", which is a valid
        // condition on its own.
        if (whereConditions.StartsWith(" and"))
        {
            whereConditions = whereConditions[4..];
        }

        // EntityStatus is always bound, falling back to Active, but the SQL only references it
        // when the status condition was added.
        return await db.OSites.Query(whereConditions)
            .Params(new { EntityStatus = status.GetValueOrDefault(EntityStatus.Active), AccountId = accountId })
            .Paginated(pageIndex, pageSize)
            .FetchAsync<OSite, OSiteCollection>();
    }

    /// <summary>
    /// Requires both a positive Id and a positive AccountId, otherwise returns null. If the update
    /// touches no row, null is returned without Commit, and the domain and channel writes are never
    /// reached.
    /// </summary>
    public static async Task<OSite> UpdateSiteAsync(OSite site)
    {
        if (site?.Id > 0)
        {
            if (site?.AccountId > 0)
            {
                using var db = new DbCentre();
                using var trans = await db.GetDbTransactionAsync();
                if (await db.OSites.Update(site, "Id=@Id", null, nameof(site.CreatedOnUtc)).ExecuteAsync() > 0)
                {
                    // Points the site's default domain row at this site so that domain lookups by
                    // SiteId find it.
                    if (site.DefaultDomainNameId > 0)
                    {
                        await db.DomainNames
                            .FullQuery("Update DomainNames set SiteId=@SiteId where Id=@DomainId")
                            .Params(new { DomainId = site.DefaultDomainNameId, SiteId = site.Id })
                            .ExecuteAsync();
                    }

                    // Mirrors the site's defaults onto its sales channel inside the same
                    // transaction, so both changes commit together.
                    if (site.SalesChannelId > 0)
                    {
                        var channel = await db.SalesChannels.Query("Id = @salesChannelId")
                            .Params(new
                            {
                                salesChannelId = site.SalesChannelId
                            }).FetchAsync<TorroZo.Common.Sales.SalesChannel>();
                        if (channel is { Id: > 0 })
                        {
                            // Currency, country, payment solution and shipping method overwrite
                            // the channel only when the site's value is positive. For example, a
                            // site currency of 0 with a channel currency of 7 leaves 7.
                            channel.DefaultCurrencyId =
                                site.DefaultCurrencyId > 0 ? site.DefaultCurrencyId : channel.DefaultCurrencyId;
                            channel.DefaultCountryId = site.DefaultCountryId > 0
                                ? site.DefaultCountryId
                                : channel.DefaultCountryId;
                            channel.DefaultPaymentSolutionId = site.DefaultPaymentSolutionId > 0
                                ? site.DefaultPaymentSolutionId
                                : channel.DefaultPaymentSolutionId;
                            channel.DefaultShippingMethodId = site.DefaultShippingMethodId > 0
                                ? site.DefaultShippingMethodId
                                : channel.DefaultShippingMethodId;
                            // Customer group, price group and inventory location are copied
                            // unconditionally, so a site value of 0 replaces whatever the channel
                            // held.
                            channel.DefaultCustomerGroupId = site.DefaultCustomerGroupId;
                            channel.DefaultPriceGroupId = site.DefaultPriceGroupId;
                            channel.DefaultInventoryLocationId = site.DefaultInventoryLocationId;
                            await db.SalesChannels.Update(channel, "Id = @Id")
                                .ExecuteAsync();
                        }
                    }

                    // Commit runs before the job is queued and the site re-read, so both see the
                    // stored row. The re-read skips the index lookup and reads the database
                    // directly.
                    trans.Commit();
                    OeCore.Instance.QueueJob<OSite>(JobQueueType.SiteNavigationItem, site.Id);
                    return await GetOSiteAsync(site.Id, true);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Requires a positive AccountId. Returns null otherwise, or when the insert yields no id.
    /// </summary>
    public static async Task<OSite> CreateSiteAsync(OSite site)
    {
        if (site?.AccountId > 0)
        {
            if (!site.CreatedOnUtc.IsValidSqlDateTime())
            {
                site.CreatedOnUtc = DateTime.UtcNow;
            }

            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            // When no default language is set, a language with status 10 linked to the account is
            // used. If none matches, DefaultLanguageId keeps its value.
            if (site.DefaultLanguageId <= 0)
            {
                var defaultLanguage = await db.Languages
                    .Query("status = 10 and Id in (SELECT LanguageId FROM Languages_Accounts WHERE AccountId=@accountId)")
                    .Params(new { accountId = site.AccountId })
                    .FetchAsync<TorroZo.Common.Directory.Language>();
                if (defaultLanguage?.Id > 0)
                {
                    site.DefaultLanguageId = defaultLanguage.Id;
                }
            }

            var newId = await db.OSites.Insert(site).ExecuteInsertAsync();
            if (newId > 0)
            {
                // Same domain link as in UpdateSiteAsync, using the new id and committed together
                // with the insert.
                if (site.DefaultDomainNameId > 0)
                {
                    await db.DomainNames
                        .FullQuery("Update DomainNames set SiteId=@SiteId where Id=@DomainId")
                        .Params(new { DomainId = site.DefaultDomainNameId, SiteId = newId })
                        .ExecuteAsync();
                }

                transaction.Commit();
                OeCore.Instance.QueueJob<OSite>(JobQueueType.SiteNavigationItem, newId);
                return await GetOSiteAsync(newId, true);
            }
        }

        return null;
    }


    public static async Task<OSite> GetOSiteByFqdnAsync(string fqdn)
    {
        if (fqdn.IsNullOrEmpty())
        {
            return null;
        }

        fqdn = fqdn.ToLower().Trim();
        if (fqdn.StartsWith("www."))
        {
            fqdn = fqdn.Replace("www.", string.Empty);
        }

        using var db = new DbCentre();
        return await db.OSites.Query(
                "vw_OSites.defaultDomainName=@fqdn or  (select count(domainNames.id) from domainNames where domainNames.siteId=vw_OSites.id and domainNames.rootdomainname=@fqdn and status=10)>0")
            .Params(new { fqdn })
            .FetchAsync<OSite>();
    }


    /// <summary>
    /// Each optional collection is used as supplied and loaded only when null, so callers already
    /// holding the data avoid repeat queries. skipCache is passed to the navigation, language and
    /// shipping loaders. The site itself is read from the database whenever it is missing or
    /// belongs to another id.
    /// </summary>
    public static async Task<OSiteCache> RebuildSiteCacheAsync(long siteId,
        OSite site = null,
        OSiteNavigationItemCollection siteNavigationItems = null,
        TorroZo.Common.Shipping.ShippingMethodCollection shippingMethods = null,
        TorroZo.Common.Payments.PaymentSolutionCollection enabledPaymentSolutions = null,
        Common.Directory.CountryCollection enabledCountries = null,
        TorroZo.Common.Directory.LanguageCollection enabledLanguages = null,
        bool skipCache = false,
        bool stripPaymentSolutionKeys = true)
    {
        if (siteId <= 0)
        {
            return null;
        }

        if (site == null || site?.Id != siteId)
        {
            site = await GetOSiteAsync(siteId, true);
        }

        if (!(site?.Id > 0))
        {
            return null;
        }

        if (siteNavigationItems == null)
        {
            siteNavigationItems = await OSiteNavigationItemCommand.GetNavigationItemsAsync(new
                OSiteNavigationItemSearchQuery
                    {
                        Status = EntityStatus.Active,
                        SiteId = siteId, SkipCache = skipCache
                    }
            );
        }

        // Countries come from the whole system and are not filtered by site.
        if (enabledCountries == null)
        {
            enabledCountries = await Countries.CountryCommand.GetAllCountriesInSystemAsync();
        }

        if (enabledLanguages == null)
        {
            enabledLanguages = await Languages.LanguageCommand.GetEnabledLanguagesBySiteAsync(siteId, skipCache);
        }

        if (shippingMethods == null)
        {
            shippingMethods = await Shippings.ShippingMethodCommand.GetShippingMethodsAsync(site.AccountId,
                new[] { EntityStatus.Active, }, 0, siteId, null, 0, skipCache);
        }

        if (enabledPaymentSolutions == null)
        {
            enabledPaymentSolutions = await Payments.PaymentSolutionCommand.GetPaymentSolutionsAsync(
                site.AccountId,
                site.Id,
                0, EntityStatus.Active);
            // Secrets are removed only from payment solutions loaded here. A collection passed in
            // by the caller is stored in the cache as given.
            if (stripPaymentSolutionKeys)
            {
                enabledPaymentSolutions.ForEach(item =>
                {
                    if (item.SolutionType == TorroZo.Common.Payments.PaymentSolutionType.StripeApiV1)
                    {
                        var stripeSettings =
                            item.SolutionSettingJson.JsonDeserialize<TorroZo.Common.Payments.Stripe.StripeConfigData>();
                        // Stripe settings are rewritten only if they deserialize and carry a
                        // publishable key. Then both secret keys are nulled and the JSON
                        // re-serialized, so the cached copy keeps the publishable key but no
                        // secret key.
                        if (stripeSettings == null || !stripeSettings.PublishableKey.IsNotNullOrEmpty())
                        {
                            return;
                        }

                        stripeSettings.SecretKey = null;
                        stripeSettings.TestSecretKey = null;
                        item.SolutionSettingJson = stripeSettings.JsonSerialize();
                    }
                    else if (item.SolutionType == TorroZo.Common.Payments.PaymentSolutionType.PaypalExpressWebApi ||
                             item.SolutionType ==
                             TorroZo.Common.Payments.PaymentSolutionType.PaypalSubscriptionInitialChargePayment)
                    {
                        var settings = item.SolutionSettingJson
                            .JsonDeserialize<TorroZo.Common.Payments.Paypal.PaypalWebApiConfigData>();
                        // PayPal settings are rewritten only when a secret is present, and that
                        // secret is then nulled.
                        if (settings == null || !settings.Secret.IsNotNullOrEmpty())
                        {
                            return;
                        }

                        settings.Secret = null;
                        item.SolutionSettingJson = settings.JsonSerialize();
                    }
                });
            }
        }

        // Status is set to Active on every rebuild because GetSiteCacheByFqdnAsync only matches
        // Active bundles.
        var newCache = new OSiteCache
        {
            Id = site.Id,
            Status = EntityStatus.Active,
            Site = site,
            SiteNavigationItems = siteNavigationItems,
            EnabledCountries = enabledCountries,
            EnabledLanguages = enabledLanguages,
            EnabledPaymentSolutions = enabledPaymentSolutions,
            EnabledShippingMethods = shippingMethods
        };
        var rootDomains =
            await Domains.DomainNameCommand.GetDomainsAsync(0, 0, site.AccountId, site.Id);
        // Root domain names are lower-cased so that the exact terms query in
        // GetSiteCacheByFqdnAsync, which lower-cases its input, can match them. A null domain
        // result gives an empty array rather than null.
        newCache.EnabledRootDomains = rootDomains?.Select(item => item.RootDomainName.ToLower()).ToArray()
                                      ?? Array.Empty<string>();
        // The site is indexed too, so GetOSiteAsync's index lookup can find the version read here.
        await PlatformIndex.IndexItAsync(site);
        await PlatformIndex.IndexItAsync(newCache);

        return newCache;
    }


    /// <summary>
    /// Uses the indexed bundle when its Id matches. Otherwise it rebuilds and re-indexes the
    /// bundle. A non-positive id falls through to RebuildSiteCacheAsync, which returns null.
    /// </summary>
    public static async Task<OSiteCache> GetSiteCacheAsync(long siteId)
    {
        if (siteId > 0)
        {
            var existingCache = await PlatformIndex.GetFromIndexAsync<OSiteCache>(siteId);
            if (existingCache != null && existingCache.Id == siteId)
            {
                return existingCache;
            }
        }

        return await RebuildSiteCacheAsync(siteId);
    }

    private static string GetFqdnAlt(string fqdn)
    {
        if (fqdn.IsNotNullOrEmpty())
        {
            return !fqdn.StartsWith("www.")
                ? $"www.{fqdn}"
                : fqdn.Replace("www.", string.Empty);
        }

        return null;
    }

    public static async Task<OSiteCache> GetSiteCacheByFqdnAsync(string fqdn)
    {
        if (fqdn.IsNullOrEmpty())
        {
            return null;
        }

        fqdn = fqdn.ToLower().Trim();
        var fqdnAlt = fqdn.StartsWith("www.")
            ? fqdn.Replace("www.", string.Empty)
            : fqdn;
        var targetIndexName = PlatformIndex.FindDefaultSearchIndexName(typeof(OSiteCache));
        // The two conditions are joined with &=, so a document must be Active and must list at
        // least one of the two hosts in EnabledRootDomains.
        var matchedCacheFromSearch = await OeCore.Instance.Elastic.SearchAsync<OSiteCache>(q =>
            q.Index(targetIndexName).Query(q =>
            {
                var esQueryContainer = new QueryContainer();
                esQueryContainer &= q.Term(c => c.Status, EntityStatus.Active);
                esQueryContainer &= q.Terms(q => q.Field(c => c.EnabledRootDomains).Terms(fqdn, fqdnAlt));
                return esQueryContainer;
            })
        );
        // An invalid response and a response with no hits both give null. With several matches,
        // the first returned document is used.
        if (matchedCacheFromSearch.IsValid)
        {
            if (matchedCacheFromSearch.Documents?.Count > 0)
            {
                return matchedCacheFromSearch.Documents?.FirstOrDefault();
            }
        }

        return null;
    }

    // Reloads into the cache the site product categories that hold the product of a variant: on one site (or
    // all of them), one category (or all of them).
    public static async Task ReloadProductCategoryCacheAsync(long siteId, long siteProductCategoryId,
        long productVariantId)
    {
        using var db = new DbCentre();
        var categoryIds = await db.FetchEnumerableAsync<long>(
            "select distinct a.EntityCategoryId from EntityCategories_SiteProduct a " +
            "join ProductVariants v on v.ProductId = a.EntityId " +
            "join vw_OSiteNavigationItems n on n.Id = a.EntityCategoryId " +
            "where v.Id = @productVariantId and (@siteId = 0 or n.SiteId = @siteId) " +
            "and (@siteProductCategoryId = 0 or a.EntityCategoryId = @siteProductCategoryId)",
            new { siteId, siteProductCategoryId, productVariantId });
        // Zero for siteId or siteProductCategoryId acts as a wildcard in the SQL above. Each
        // distinct category id found is reindexed in turn, one awaited call at a time.
        foreach (var categoryId in categoryIds)
        {
            await PlatformIndex.Sites.ReindexSiteNavigationItemAsync(categoryId);
        }
    }
}

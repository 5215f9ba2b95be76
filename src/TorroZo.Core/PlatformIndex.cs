/*
 * Keeps platform entities and entity collections in two stores, a Redis data cache and
 * Elasticsearch, and reads them back. The nested domain classes reload records with skipCache and
 * pass them to the IndexItAsync extensions. IndexItAsync and IndexDeleteAsync work out an index
 * name and id, then call the private Elastic and Redis helpers, and wrap their responses in
 * PlatformIndexResult. GetFromIndexAsync tries Redis first and falls back to Elasticsearch. Redis
 * keys have the form "{indexName}/{id}". Collections are stored in Elasticsearch wrapped in a
 * ResponseMessage and are read back by deserializing its Data.
 */
using Microsoft.Extensions.Logging;
using Nest;
using Newtonsoft.Json;
using TorroZo.Common.Customers;
using TorroZo.Common.Entities;
using TorroZo.Common.Messaging;
using TorroZo.Common.Products;
using TorroZo.Common.Promotions;
using TorroZo.Common.Sales;
using TorroZo.Common.Sites;
using TorroZo.Common.Users;
using TorroZo.Data.Accounts;
using TorroZo.Data.Customers;
using TorroZo.Data.Entities;
using TorroZo.Data.Messaging;
using TorroZo.Data.Products;
using TorroZo.Data.Promotions;
using TorroZo.Data.Sales;
using TorroZo.Data.Shippings;
using TorroZo.Data.Sites;
using TorroZo.Data.Taxes;
using TorroZo.Data.Users;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorroZo.Common;


namespace TorroZo
{
  /// <summary>
  /// Static so the generic methods below can be extension methods. Index names come from
  /// FindSearchIndexName unless a caller passes one.
  /// </summary>
  public static class PlatformIndex
  {

    public static class Messages
    {
      /// <summary>
      /// Loads the message with the second argument true. It indexes the message only when it
      /// exists with a positive Id; `message?.Id &gt; 0` is false for a null message because a
      /// lifted comparison with null is false.
      /// </summary>
      public static async Task ReindexTorroZoMessageAsync(long messageId)
      {
        var message = await MessageCommand.GetMessageAsync(messageId, true);
        if (message?.Id > 0)
        {
          await message.IndexItAsync();
        }
      }
    }

    public class Products
    {
      /// <summary>
      /// Refreshes everything that hangs off one product, in order: the product document, its
      /// pictures and attribute values, each variant's price, inventory and category caches and
      /// documents, then each site product and its permalink routes. A missing product skips only
      /// the first step; the later lookups still run for the id.
      /// </summary>
      public static async Task ReindexAsync(long productId)
      {
        var product = await ProductCommand.GetProductAsync(productId, skipCache: true);
        if (product?.Id > 0)
        {
          await product.IndexItAsync();
        }


        // Both results are discarded; the calls are awaited only for their effect with SkipCache
        // set.
        await ProductPictureCommand.GetProductPicturesAsync(new ProductPictureSearchQuery { ProductId = productId, SkipCache = true });
        await ProductAttributeCommand.GetAttributeValuesAsync(0,productId,0,0, skipCache: true);


        var variants = await ProductVariantCommand.GetVariantsAsync(new ProductVariantQuery { ProductId = productId,
          SkipCache = true });
        // The price, inventory and category caches for a variant are refreshed before the variant
        // itself is indexed.
        foreach (var variant in variants)
        {
          await OeCore.Instance.ProductPriceEngine.RefreshCacheForProductVariantAsync(variant.Id);
          await OeCore.Instance.InventoryEngine.RebuildCachedInventoryAsync(variant.Id);
          await OSiteCommand.ReloadProductCategoryCacheAsync(default,0,variant.Id);
          await variant.IndexItAsync();
        }


        // Site products are looked up by the single product id, so there can be one row per site
        // and language.
        List<OSiteProduct> siteProducts = await OSiteProductCommand.GetSiteProductsAsync(new SiteProductSearchQuery { ProductIds = [productId], SkipCache = true });
        foreach (var oSiteProduct in siteProducts)
        {
          // Each site product goes into its own SearchIndexName rather than the name derived from
          // its type.
          await oSiteProduct.IndexItAsync(indexName: oSiteProduct.SearchIndexName);
          // For the default language a second copy is stored under id "{productId}_0". For product
          // 42 that is "42_0", next to the copy under the entity's own SearchIndexId.
          if (oSiteProduct.LanguageId == oSiteProduct.DefaultLanguageId)
          {
            await oSiteProduct.IndexItAsync(id: $"{productId}_0", indexName: oSiteProduct.SearchIndexName);
          }


          // Routes are requested with the site product's Id, not the raw productId. Each route
          // goes into its own SearchIndexName.
          var siteRoutes = await OSiteRouteCommand.GetPermalinkRoutesAsync(0, 0, oSiteProduct.SiteId, productId: oSiteProduct.Id);
          foreach (var route in siteRoutes)
          {
            await route.IndexItAsync(indexName: route.SearchIndexName);
          }
        }
      }
    }

    public class ProductInventory
    {
    }

    public class Accounts
    {
      /// <summary>
      /// Indexes nothing directly. It awaits four account-scoped loads with skipCache: the account,
      /// promotion criteria, shipping methods and shipping rates. Every result is discarded.
      /// </summary>
      public static async Task ReindexAsync(long accountId)
      {
        await AccountCommand.GetAccountAsync(accountId, true);
        await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(accountId, skipCache: true);
        await ShippingMethodCommand.GetShippingMethodsAsync(accountId, skipCache: true);
        await ShippingRateCommand.GetShippingRatesAsync(0, 0, accountId, 0,
          skipCache: true);
      }
    }

    public class Customers
    {
      /// <summary>
      /// Contacts are refreshed only when the customer exists with a positive Id. An unknown id
      /// leaves both the customer and its contacts untouched.
      /// </summary>
      public static async Task ReindexAsync(long customerId)
      {
        var customer = await CustomerCommand.GetCustomerAsync(customerId, skipCache: true);
        if (customer!=null && customer.Id > 0)
        {
          await customer.IndexItAsync();
          // Only contacts associated with this customer are fetched, and each is indexed on its
          // own under its SearchIndexId.
          var contacts = await ContactCommand.GetContactsAsync(0, 0, associatedCustomerId: customerId,
            skipCache: true);
          foreach (var contact in contacts)
          {
            await contact.IndexItAsync();
          }
        }
      }
    }

    public class Sites
    {

      /// <summary>
      /// The parameter is passed as the navigation item id. Nothing is indexed when the item is
      /// null or has no positive Id.
      /// </summary>
      public static async Task ReindexSiteNavigationItemAsync(long siteCategoryId)
      {
        var siteNavItem = await OSiteNavigationItemCommand.GetNavigationItemAsync(siteCategoryId,
          skipCache: true);
        if (siteNavItem != null && siteNavItem.Id > 0)
        {
          await siteNavItem.IndexItAsync();
        }
      }

      /// <summary>
      /// Rebuilds the site cache. When the site has both a positive Id and a positive
      /// SalesChannelId, it also loads shipping methods for the site's account and channel, and
      /// that call passes no skipCache.
      /// </summary>
      public static async Task ReindexSiteAsync(long siteId)
      {


        var siteCache =
          await OSiteCommand.RebuildSiteCacheAsync(siteId, skipCache: true);

        if (siteCache?.Site?.Id > 0 && siteCache.Site.SalesChannelId > 0)
        {
          var shippingMethods = await ShippingMethodCommand.GetShippingMethodsAsync(siteCache.Site.AccountId,
            salesChannelId: siteCache.Site.SalesChannelId);
        }
      }

      /// <summary>
      /// Same pattern as site products: the content is indexed under its own id, and the
      /// default-language copy also goes under "{Id}_0". Content 7 in its default language ends up
      /// under both its SearchIndexId and "7_0".
      /// </summary>
      public static async Task ReindexSiteContentAsync(long siteContentId)
      {
        var siteContent =
          await OSiteContentCommand.GetContentAsync(siteContentId, skipCache: true);
        if (siteContent?.Id > 0)
        {
          await siteContent.IndexItAsync();
          if (siteContent.LanguageId == siteContent.DefaultLanguageId)
          {
            await siteContent.IndexItAsync(id: $"{siteContent.Id}_0");
          }
        }
      }
    }

    public class Sales
    {
      /// <summary>
      /// Awaited only for its effect; the order is not indexed here and the result is discarded.
      /// </summary>
      public static async Task ReindexSalesOrderAsync(long orderId)
      {
        await SalesOrderCommand.GetSalesOrderAsync(orderId, skipCache: true);
      }
    }

    public class Taxation
    {
      /// <summary>
      /// Only Active tax rates for the account are requested; the result is discarded.
      /// </summary>
      public static async Task ReindexTaxRatesAsync(long accountId)
      {
        await TaxCommand.GetTaxRatesAsync(0, 0, accountId: accountId, status: EntityStatus.Active, skipCache: true);
      }
    }

    public class Entities
    {
      /// <summary>
      /// Ids of zero or below are ignored without any lookup.
      /// </summary>
      public static async Task ReindexEntityValueAsync(long valueId)
      {
        if (valueId > 0)
        {
          await EntityFieldValueCommand.GetValueAsync(valueId, true);
        }
      }
      /// <summary>
      /// Loads the site's own field values, with isFieldDefinitionValue set to false, and stores
      /// them as one collection. The id comes from GetSiteSettingValuesIndex(siteId), and the index
      /// name is derived from the collection type.
      /// </summary>
      public static async Task ReindexSiteSettingValuesAsync(long siteId)
      {
        if (siteId > 0)
        {
          var values = await EntityFieldValueCommand.GetValuesAsync(0, 0, entityType: EntityType.Site, entityId: siteId,
            isFieldDefinitionValue: false, skipCache: true);
          // The single-argument overload fills in TC as BaseEntityCollection<T>, so only the index
          // id is passed.
          await values.IndexItAsync(EntityFieldValueCollection.GetSiteSettingValuesIndex(siteId));
        }
      }

      /// <summary>
      /// The content is reloaded with skipCache before its values. The values are then narrowed to
      /// the given customEntityType and stored under the id from GetSiteContentSettingValuesIndex.
      /// </summary>
      public static async Task ReindexSiteContentValuesAsync(long siteContentId, CustomEntityType customEntityType)
      {
        if (siteContentId > 0)
        {
          await OSiteContentCommand.GetContentAsync(siteContentId, skipCache: true);
          var values = await EntityFieldValueCommand.GetValuesAsync(0, 0, entityType: EntityType.SiteContent,
            entityId: siteContentId, customEntityType: customEntityType, isFieldDefinitionValue: false, skipCache: true);
          await values.IndexItAsync(EntityFieldValueCollection.GetSiteContentSettingValuesIndex(siteContentId));
        }
      }

      /// <summary>
      /// Needs both ids to be positive. Theme values are filtered by themeId as entityId and by
      /// themeTemplateId as customEntityId, and stored under an id built from both.
      /// </summary>
      public static async Task RefreshThemeSettingValueCacheAsync(long themeTemplateId, long themeId)
      {
        if (themeTemplateId > 0 && themeId > 0)
        {
          var values = await EntityFieldValueCommand.GetValuesAsync(0, 0, entityType: EntityType.Theme, entityId: themeId,
            isFieldDefinitionValue: false, skipCache: true, customEntityId: themeTemplateId);
          await values.IndexItAsync(EntityFieldValueCollection.GetThemeSettingValuesIndex(themeTemplateId, themeId));
        }
      }
    }

    /// <summary>
    /// Carries the raw responses of one call. An index call sets ElasticIndexResponse and the Redis
    /// echo of the entity. A delete call sets ElasticDeleteResponse and a bool. A store that was
    /// skipped or disabled leaves its member null, or false for a delete.
    /// </summary>
    public class PlatformIndexResult<T>
    {
      public IndexResponse ElasticIndexResponse { get; set; }
      public DeleteByQueryResponse ElasticDeleteResponse { get; set; }
      public T RedisResponse { get; set; }
    }

    public class Marketing
    {
      /// <summary>
      /// The promotion is loaded without skipCache. Only the promotion criteria for its account are
      /// reloaded with skipCache; the promotion itself is not indexed.
      /// </summary>
      public static async Task ReindexPromotionAsync(long promotionId)
      {
        var promotion = await PromotionCommand.GetPromotionAsync(promotionId);
        if (promotion != null && promotion.Id > 0)
        {
          await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(promotion.AccountId, skipCache: true);
        }
      }
    }


    /// <summary>
    /// Reads one entity by string id. Without indexName, the name is derived from a new instance of
    /// T, and that happens before the try, so a type with no detectable name throws to the caller.
    /// Fetch errors inside the try are logged and turn into null.
    /// </summary>
    public static async Task<T> GetFromIndexAsync<T>(string entityId, string indexName = null, bool redisOnly = false,
      bool esOnly = false) where
      T : BaseEntity
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindDefaultSearchIndexName(typeof(T));
      }


      try
      {
        // Asking for Redis only and Elasticsearch only at once is contradictory and yields null
        // without a lookup.
        if (redisOnly && esOnly)
        {
          return null;
        }

        if (redisOnly)
        {
          return await GetFromRedisAsync<T>(entityId, indexName);
        }

        if (esOnly)
        {
          return await GetFromElasticAsync<T>(entityId, indexName);
        }

        // `??` means Elasticsearch is queried only when Redis returns null, whether from a miss, a
        // timeout or a logged error.
        return await GetFromRedisAsync<T>(entityId, indexName) ??
          await GetFromElasticAsync<T>(entityId, indexName);
      }
      catch (Exception e)
      {
        OeCore.LogDebug(e.Message, e);
      }

      return null;
    }

    /// <summary>
    /// The numeric id is turned into its decimal string, so 42 looks up key "42".
    /// </summary>
    public static Task<T> GetFromIndexAsync<T>(long entityId, string indexName = null, bool redisOnly = false,
      bool esOnly = false) where
      T : BaseEntity
    {
      return GetFromIndexAsync<T>(entityId.ToString(), indexName, redisOnly, esOnly);
    }

    /// <summary>
    /// Collection form of the lookup, with the same order: Redis, then Elasticsearch. There is no
    /// try/catch here, so exceptions from the helpers reach the caller. The default index name is
    /// derived from TC.
    /// </summary>
    public static async Task<TC> GetFromIndexAsync<T, TC>(string indexId, string indexName = null, bool redisOnly = false,
      bool esOnly = false) where
      T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindDefaultSearchIndexName(typeof(TC));
      }

      if (redisOnly && esOnly)
      {
        return default;
      }

      if (redisOnly)
      {
        return await GetFromRedisAsync<T, TC>(indexId, indexName);
      }

      if (esOnly)
      {
        return await GetFromElasticAsync<T, TC>(indexId, indexName);
      }

      return await GetFromRedisAsync<T, TC>(indexId, indexName) ??
        await GetFromElasticAsync<T, TC>(indexId, indexName);
    }

    /// <summary>
    /// The numeric id is converted to its decimal string before the lookup.
    /// </summary>
    public static Task<TC> GetFromIndexAsync<T, TC>(long indexId, string indexName = null, bool redisOnly = false,
      bool esOnly = false) where
      T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      return GetFromIndexAsync<T, TC>(indexId.ToString(), indexName, redisOnly, esOnly);
    }

    /// <summary>
    /// Writes one entity to both stores. The index name falls back to the entity's derived name,
    /// and the id falls back to its SearchIndexId. A name that cannot be derived throws before the
    /// try. Any later exception is logged and gives null instead of a result.
    /// </summary>
    public static async Task<PlatformIndexResult<T>> IndexItAsync<T>(this T entity, string id = null,
      string indexName = null,
      bool indexRedis = true, bool indexEs = true) where
      T : BaseEntity
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindSearchIndexName(entity);
      }

      if (id.IsNullOrEmpty())
      {
        // With a null entity the id stays null.
        id = entity?.SearchIndexId;
      }

      try
      {
        // Initializers run in order, so the Elastic write finishes before the Redis write starts.
        // A skipped store leaves its member null.
        return new PlatformIndexResult<T>
        {
          ElasticIndexResponse = indexEs ? await ElasticIndexItAsync(entity, id, indexName) : null,
          RedisResponse = indexRedis ? await RedisItAsync(entity, id, indexName) : null
        };
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when indexing {entity.GetType().Name} ({entity.Id}->({entity.SearchIndexId}))\n " +
          $"{e.Message} \n Stack Trance: {e.StackTrace}", e);
      }

      return null;
    }

    /// <summary>
    /// Stores a collection under an explicit indexId, since a collection has no single id of its
    /// own. The result object is built and discarded, so callers only learn of failures through the
    /// logs.
    /// </summary>
    public static async Task IndexItAsync<T, TC>(this TC entity, string indexId,
      string indexName = null, bool indexRedis = true, bool indexEs = true) where
      T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindSearchIndexName(entity);
      }

      try
      {
        _ = new PlatformIndexResult<TC>
        {
          ElasticIndexResponse = indexEs ? await ElasticIndexItAsync<T, TC>(entity, indexId, indexName) : null,
          RedisResponse = indexRedis ? await RedisItAsync<T, TC>(entity, indexId, indexName) : null
        };
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when indexing {entity.GetType().Name} ({indexId}))\n " +
          $"{e.Message} \nStack Trance: {e.StackTrace}", e);
      }
    }

    /// <summary>
    /// C# cannot infer TC from a constraint, so this overload fixes TC to
    /// BaseEntityCollection&lt;T&gt;. That lets calls such as values.IndexItAsync(id) infer T from
    /// the argument.
    /// </summary>
    public static Task IndexItAsync<T>(this BaseEntityCollection<T> entity, string indexId,
      string indexName = null, bool indexRedis = true, bool indexEs = true) where
      T : BaseEntity
    {
      return IndexItAsync<T, BaseEntityCollection<T>>(entity, indexId, indexName, indexRedis, indexEs);
    }

    /// <summary>
    /// The id is passed through as given, possibly null. Both delete helpers then fall back to the
    /// entity's SearchIndexId.
    /// </summary>
    public static async Task<PlatformIndexResult<bool>> IndexDeleteAsync<T>(this T entity, string id = null,
      string indexName = null, bool indexRedis = true, bool indexEs = true) where
      T : BaseEntity
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindSearchIndexName(entity);
      }

      try
      {
        // `indexRedis && await ...` short-circuits, so with indexRedis false Redis is never called
        // and RedisResponse is false.
        return new PlatformIndexResult<bool>
        {
          ElasticDeleteResponse = indexEs ? await ElasticIndexDeleteAsync(entity, id, indexName) : null,
          RedisResponse = indexRedis && await RedisDeleteAsync(entity, id, indexName)
        };
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when deleting index {entity.GetType().Name} ({entity.Id}->({entity.SearchIndexId}))\n " +
          $"Stack Trance: {e.StackTrace}", e);
      }

      return null;
    }

    /// <summary>
    /// Removes a collection stored under indexId from both stores, with the index name derived from
    /// the collection when omitted.
    /// </summary>
    public static async Task<PlatformIndexResult<bool>> IndexDeleteAsync<T, TC>(this TC entity, string indexId,
      string indexName = null, bool indexRedis = true, bool indexEs = true) where
      T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (indexName.IsNullOrEmpty())
      {
        indexName = FindSearchIndexName(entity);
      }

      try
      {
        return new PlatformIndexResult<bool>
        {
          ElasticDeleteResponse = indexEs ? await ElasticIndexDeleteAsync<T, TC>(entity, indexId, indexName) : null,
          RedisResponse = indexRedis && await RedisDeleteAsync<T, TC>(entity, indexId, indexName)
        };
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when deleting index {entity.GetType().Name} ({indexId}))\n " +
          $"Stack Trance: {e.StackTrace}", e);
      }

      return null;
    }

    /// <summary>
    /// Reads "{searchIndexName}/{entityId}" from the Redis data cache on a pool thread. Inner
    /// errors are logged and return null, which lets GetFromIndexAsync fall back to Elasticsearch.
    /// </summary>
    private static Task<T> GetFromRedisAsync<T>(string entityId, string searchIndexName = null) where T : BaseEntity
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindDefaultSearchIndexName(typeof(T));
      }

      try
      {
        var cancellationSource = new CancellationTokenSource();
        // The token goes only to Task.Run. It prevents the work from starting if the timeout has
        // already passed, but the Redis call itself does not receive it.
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          try
          {
            var response = await OeCore.Instance?.DataCacheRedis.GetAsync<T>($"{searchIndexName}/{entityId}");
            // The performance check's label includes the serialized response, so a hit logs the
            // whole entity JSON.
            sw.CheckAndAlertPerformance("PlatformIndex.GetFromRedisAsync() - " + response?.JsonSerialize());
            return response;
          }
          catch (Exception e)
          {
            OeCore.LogDebug($"Error when getting Redis index {searchIndexName}/{entityId}\n" +
              $" Stack Trance: {e.StackTrace}", e);
          }

          return null;
        }, cancellationSource.Token);
      }
      catch (TaskCanceledException e)
      {
        // Timeout task cancelled .. ignore
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when getting Redis index {searchIndexName}/{entityId}\n Stack Trance: " +
          $"{e.StackTrace}", e);
      }

      // Reached only when building the task throws, for example while reading OeCore.Instance
      // settings.
      return Task.FromResult<T>(null);
    }

    /// <summary>
    /// Same as the single-entity read, but the Redis value is deserialized as the collection type
    /// TC.
    /// </summary>
    private static Task<TC> GetFromRedisAsync<T, TC>(string entityId, string searchIndexName) where
      T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindDefaultSearchIndexName(typeof(TC));
      }

      try
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          try
          {
            var response = await OeCore.Instance?.DataCacheRedis.GetAsync<TC>($"{searchIndexName}/{entityId}");
            sw.CheckAndAlertPerformance("PlatformIndex.GetFromRedisAsync<T,TC>() - " + response?.JsonSerialize());
            return response;
          }
          catch (Exception e)
          {
            OeCore.LogDebug($"Error when getting Redis index {searchIndexName}/{entityId}\n" +
              $" Stack Trance: {e.StackTrace}", e);
          }

          return null;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when fetchinbg Redis index {searchIndexName}/{entityId}\n Stack Trance: " +
          $"{e.StackTrace}", e);
      }

      return Task.FromResult<TC>(null);
    }

    /// <summary>
    /// Posts the entity to Redis under "{searchIndexName}/{id}" and returns what the cache call
    /// gives back. A null entity skips the call and yields default.
    /// </summary>
    private static Task<T> RedisItAsync<T>(this T entity, string id = null, string searchIndexName = null) where
      T : BaseEntity
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindSearchIndexName(entity);
      }

      if (id.IsNullOrEmpty())
      {
        id = entity.SearchIndexId;
      }

      try
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          var response = entity != null
            ? await OeCore.Instance?.DataCacheRedis.PostAsync<T>($"{searchIndexName}/{id}", entity)
            : default;
          // Success is judged by comparing the returned Id with the entity's Id. A null response
          // against entity Id 5 logs FAILED.
          sw.CheckAndAlertPerformance("PlatformIndex.RedisItAsync() - " +
            (response?.Id == entity?.Id ? "SUCCESS" : "FAILED"));
          return response;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when index Redis {entity.GetType().Name} ({entity.Id}->({searchIndexName}/{id}))\n" +
          $" {e.Message} \nStack Trance: {e.StackTrace}", e);
      }

      return Task.FromResult<T>(null);
    }

    /// <summary>
    /// Posts a whole collection under "{searchIndexName}/{indexId}", so one key holds every item.
    /// </summary>
    private static Task<TC> RedisItAsync<T, TC>(this TC entity, string indexId, string searchIndexName = null)
      where T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindSearchIndexName(entity);
      }

      try
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          
          var response = entity != null
            ? await OeCore.Instance?.DataCacheRedis.PostAsync<TC>($"{searchIndexName}/{indexId}", entity)
            : default;
          
          // Success here means the returned collection has the same Count. Three posted and three
          // returned logs SUCCESS; a null response logs FAILED.
          sw.CheckAndAlertPerformance("PlatformIndex.RedisItAsync<T,TC>() - " +
            (response?.Count == entity?.Count ? "SUCCESS" : "FAILED"));
          
          
          return response;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when index Redis {entity.GetType().Name} ({indexId}))\n " +
          $"{e.Message} \n Stack Trance: {e.StackTrace}", e);
      }

      return Task.FromResult<TC>(null);
    }

    /// <summary>
    /// The key is worked out inside the task: the given id, or else the entity's SearchIndexId. A
    /// null entity short-circuits to false without touching Redis.
    /// </summary>
    private static Task<bool> RedisDeleteAsync<T>(this T entity, string id, string searchIndexName = null) where T : BaseEntity
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindSearchIndexName(entity);
      }

      var cancellationSource = new CancellationTokenSource();
      cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

      try
      {
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          var response = entity is not null &&
            await OeCore.Instance?.DataCacheRedis.DeleteAsync<bool>($"{searchIndexName}/{id ?? entity.SearchIndexId}");
          sw.CheckAndAlertPerformance("PlatformIndex.RedisDeleteAsync<T>() - " + (response ? "SUCCESS" : "FAILED"));
          return response;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when DELETE Redis FAILED\n {e.Message} \n Stack Trance: {e.StackTrace}", e);
      }

      return Task.FromResult(false);
    }

    /// <summary>
    /// A collection key cannot be derived, so a missing index name throws at once instead of
    /// producing a task.
    /// </summary>
    private static Task<bool> RedisDeleteAsync<T, TC>(this TC entity, string indexId, string searchIndexName)
      where T : BaseEntity where
      TC : BaseEntityCollection<T>
    {
      if (searchIndexName.IsNullOrEmpty())
      {
        throw new TorroZoException("Index name required for collection index");
      }

      var cancellationSource = new CancellationTokenSource();
      cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

      try
      {
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          // A null collection short-circuits to false. Otherwise only the key
          // "{searchIndexName}/{indexId}" is deleted.
          var response = entity is not null &&
            await OeCore.Instance?.DataCacheRedis.DeleteAsync<bool>($"{searchIndexName}/{indexId}");
          sw.CheckAndAlertPerformance("PlatformIndex.RedisDeleteAsync<T,TC>() - " + (response ? "SUCCESS" : "FAILED"));
          return response;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        OeCore.LogDebug($"Error when DELETE Redis FAILED\n {e.Message} \n Stack Trance: {e.StackTrace}", e);
      }

      return Task.FromResult(false);
    }

    /// <summary>
    /// Returns null without a request when Elasticsearch is disabled. Otherwise it fetches the
    /// document by index and id and gives back its Source only when the response is valid and the
    /// document was found.
    /// </summary>
    private static Task<T> GetFromElasticAsync<T>(string indexId, string searchIndexName = null) where T : BaseEntity
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {

        return Task.FromResult<T>(null);
      }

      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindDefaultSearchIndexName(typeof(T));
      }

      var cancellationSource = new CancellationTokenSource();
      cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

      try
      {
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          var response = await OeCore.Instance?.Elastic?.GetAsync<T>(new GetRequest(searchIndexName, indexId));
          // The label appends "{Type}_{index}/{id}" only for an invalid response, to point at the
          // failing document.
          sw.CheckAndAlertPerformance("PlatformIndex.GetFromElasticAsync<T>() - " +
            (response != null && response.IsValid ? "SUCCESS" : "FAILED") + " " +
            (response != null && !response.IsValid ? $"{typeof(T).Name}_{searchIndexName}/{indexId}" : ""));

          if (response.IsValid && response.Found)
          {
            return response.Source;
          }

          return null;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        try
        {
          OeCore.LogWarning($"Elastic search attempt failed [INDEX]: \n " +
            $"Entity: {typeof(T).Name} ({indexId})->({indexId})\n" +
            $"Exception: {e?.Message}\n" +
            $"StackTrace: {e?.StackTrace}", e);
        }
        catch (Exception e1)
        {
          OeCore.LogDebug($"Failed to log an error from Elastic search attempt (Entity Type {typeof(T).Name}. " +
            $"\n {e1.Message} \n {e.StackTrace} -> params id:{indexId} "
            + $"params searchIndexName: {searchIndexName}");
        }
      }

      return Task.FromResult<T>(null);
    }

    /// <summary>
    /// Reads a collection stored by ElasticIndexItAsync&lt;T,TC&gt;. The document is read as a
    /// ResponseMessage, and its Data is turned back into TC through its string form and JSON
    /// deserialization.
    /// </summary>
    private static Task<TC> GetFromElasticAsync<T, TC>(string indexId, string searchIndexName) where
      T : BaseEntity where TC : BaseEntityCollection<T>
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {
        return Task.FromResult<TC>(null);
      }

      if (searchIndexName.IsNullOrEmpty())
      {
        throw new TorroZoException("Index name required for collection index");
      }

      var cancellationSource = new CancellationTokenSource();
      cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

      try
      {
        return Task.Run(async () =>
        {
          var sw = Stopwatch.StartNew();
          var elasticResponse =
            await OeCore.Instance?.Elastic?.GetAsync<ResponseMessage>(new GetRequest(searchIndexName, indexId));
          sw.CheckAndAlertPerformance("PlatformIndex.GetFromElasticAsync<T,TC>() - " +
            (elasticResponse != null && elasticResponse.IsValid ? "SUCCESS" : "FAILED") +
            (elasticResponse != null && !elasticResponse.IsValid ? $"{typeof(T).Name}_{searchIndexName}/{indexId}" : ""));

          if (elasticResponse.IsValid && elasticResponse.Found)
          {
            // Each step is null-conditional, so a found document with no Data yields null rather
            // than an exception.
            return elasticResponse.Source?.Data?.ToString()?.JsonDeserialize<TC>();
          }

          return null;
        }, cancellationSource.Token);
      }
      catch (Exception e)
      {
        try
        {
          OeCore.LogError($"Elastic search attempt failed [INDEX]: \n " +
            $"Entity: {typeof(TC).Name} ({indexId})\n" +
            $"Exception: {e?.Message}\n" +
            $"StackTrace: {e?.StackTrace}", e);
        }
        catch (Exception e1)
        {
          OeCore.LogDebug($"Failed to log an error from Elastic search attempt (Entity Type {typeof(TC).Name}. " +
            $"\n {e1.Message} \n {e.StackTrace}");
        }
      }

      return Task.FromResult<TC>(null);
    }

    /// <summary>
    /// Indexes under the entity's own SearchIndexId. A null entity or an empty SearchIndexId gives
    /// a completed null task with no request.
    /// </summary>
    private static Task<IndexResponse> ElasticIndexItAsync<T>(this T entity, string searchIndexName = null) where
      T : BaseEntity
    {
      return entity?.SearchIndexId?.IsNotNullOrEmpty() is true
        ? ElasticIndexItAsync(entity, entity.SearchIndexId, searchIndexName)
        : Task.FromResult<IndexResponse>(null);
    }

    /// <summary>
    /// Writes one document into searchIndexName with the given id. Here the timeout token is passed
    /// to IndexAsync itself. An invalid response is logged as an error and still returned. A thrown
    /// exception is logged and gives null.
    /// </summary>
    private static async Task<IndexResponse> ElasticIndexItAsync<T>(this T entity, string id, string searchIndexName = null) where
      T : BaseEntity
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {
        return null;
      }

      if (searchIndexName.IsNullOrEmpty())
      {
        searchIndexName = FindSearchIndexName(entity);
      }


      try
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

        var response =
          await OeCore.Instance?.Elastic?.IndexAsync(entity,
            descriptor => descriptor.Index(searchIndexName).Id(id), cancellationSource.Token);

        // A rejected write does not throw; it shows up as IsValid false, so it is checked and
        // logged explicitly.
        if (response.IsValid is false)
        {
          OeCore.LogError($"Elastic Index attempt failed [INDEX]: \n " +
            $"Entity: {entity.GetType().Name} ({entity.Id})->({id})\n" +
            $"Result: {response.IsValid} - {response.Result}\n" +
            $"Info: {response.DebugInformation}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}\n", response.OriginalException);
        }
        else
        {
          OeCore.LogDebug($"Elastic Index attempt complete [INDEX]: \n " +
            $"Entity: {entity.GetType().Name} ({entity.Id})->({id})\n" +
            $"Result: {response.IsValid} - {response.Result}", response.OriginalException);
        }

        return response;
      }
      catch (Exception e)
      {
        try
        {
          OeCore.LogError($"Elastic Index attempt failed [INDEX]: \n " +
            $"Entity: {typeof(T).Name} ({entity.Id})->({id})\n" +
            $"Exception: {e?.Message}\n" +
            $"StackTrace: {e?.StackTrace}", e);
        }
        catch (Exception e1)
        {
          OeCore.LogDebug($"Failed to log an error from Elastic search attempt (Entity Type {typeof(T).Name}. " +
            $"\n {e1.Message} \n {e.StackTrace}");
        }
      }

      return null;
    }

    /// <summary>
    /// Stores a collection as one Elasticsearch document under indexId. The index name must be
    /// given because it cannot be derived from an id.
    /// </summary>
    private static async Task<IndexResponse> ElasticIndexItAsync<T, TC>(this TC entity, string indexId,
      string searchIndexName) where T : BaseEntity where TC : BaseEntityCollection<T>
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {
        return null;
      }

      if (searchIndexName.IsNullOrEmpty())
      {
        throw new TorroZoException("Index name required for collection index");
      }


      // A null or empty collection is not written at all. A collection that has shrunk to zero
      // items therefore keeps its old document.
      if (entity is null || entity.Count <= 0)
      {
        return null;
      }

      try
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);


        // The collection is wrapped in a ResponseMessage so that it is stored as one document; the
        // collection read unwraps Data again.
        var response = await OeCore.Instance?.Elastic?.IndexAsync(
          new ResponseMessage(entity, string.Empty, true, "TotalRecordsCount"), descriptor =>
            descriptor.Index(searchIndexName).Id(indexId),
          cancellationSource.Token);


        if (response.IsValid is false)
        {
          OeCore.LogError($"Elastic search attempt failed [INDEX]: \n " +
            $"Entity: {entity.GetType().Name} ({indexId})\n" +
            $"Result: {response.IsValid} - {response.Result}\n" +
            $"Info: {response.DebugInformation}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}", response.OriginalException);
        }
        else
        {
          OeCore.LogDebug($"Elastic search attempt complete [INDEX]: \n " +
            $"Entity: {entity.GetType().Name} ({indexId})\n" +
            $"Result: {response.IsValid} - {response.Result}", response.OriginalException);
        }

        return response;
      }
      catch (Exception e)
      {
        try
        {
          OeCore.LogError($"Elastic search attempt failed [INDEX]: \n " +
            $"Entity: {typeof(T).Name} ({indexId})\n" +
            $"Exception: {e?.Message}\n" +
            $"StackTrace: {e?.StackTrace}", e);
        }
        catch (Exception e1)
        {
          OeCore.LogDebug($"Failed to log an error from Elastic search attempt (Entity Type {typeof(T).Name}. " +
            $"\n {e1.Message} \n {e.StackTrace}");
        }
      }

      return null;
    }

    /// <summary>
    /// Deletes by an ids query instead of a single-document delete. It returns null when
    /// Elasticsearch is disabled or when no index name can be found.
    /// </summary>
    private static async Task<DeleteByQueryResponse> ElasticIndexDeleteAsync<T>(this T entity, string id, string esIndex = null) where
      T : BaseEntity
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {
        return null;
      }



      if (esIndex.IsNullOrEmpty())
      {
        esIndex = FindSearchIndexName(entity);
      }

      if (esIndex.IsNullOrEmpty())
      {
        return null;
      }

      // The entity must have a non-empty SearchIndexId even when an explicit id is given. The
      // explicit id still wins as the value to delete.
      if (entity?.SearchIndexId.IsNotNullOrEmpty() is true)
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

        var response = await OeCore.Instance?.Elastic?.DeleteByQueryAsync<T>(q => q.Index(esIndex).Query(a =>
          a.Ids(v => v.Values(id ?? entity.SearchIndexId))), cancellationSource.Token);

        if (response.IsValid is false)
        {
          OeCore.LogError($"Elastic search attempt failed [DELETE]: \n " +
            $"Entity: {entity.GetType().Name} ({entity.Id})->({entity.SearchIndexId})\n" +
            $"Result: {response.IsValid}\n" +
            $"Info: {response.DebugInformation}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}", response.OriginalException);
        }
        else
        {
          OeCore.LogDebug($"Elastic search complete [DELETE]: \n " +
            $"Entity: {entity.GetType().Name} ({entity.Id})->({entity.SearchIndexId})\n" +
            $"Result: {response.IsValid}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}", response.OriginalException);
        }

        return response;
      }

      return null;
    }

    /// <summary>
    /// Deletes the collection document whose id is indexId. A null or empty collection sends no
    /// request and returns null.
    /// </summary>
    private static async Task<DeleteByQueryResponse> ElasticIndexDeleteAsync<T, TC>(this TC entity, string indexId,
      string esIndex) where T : BaseEntity where TC : BaseEntityCollection<T>
    {
      if (OeCore.Instance.ElasticSearchEnabled is false)
      {
        return null;
      }

      if (esIndex.IsNullOrEmpty())
      {
        throw new TorroZoException("Index name required for collection index");
      }

      if (esIndex.IsNullOrEmpty())
      {
        return null;
      }

      if (entity?.Count > 0)
      {
        var cancellationSource = new CancellationTokenSource();
        cancellationSource.CancelAfter(OeCore.Instance.DefaultCancellationTokenTimeoutMilliseconds);

        // Only the indexId is matched, so items inside the collection play no part in what is
        // removed.
        var response = await OeCore.Instance?.Elastic?.DeleteByQueryAsync<TC>(q => q.Index(esIndex).Query(a =>
          a.Ids(id => id.Values(indexId))), cancellationSource.Token);

        if (response.IsValid is false)
        {
          OeCore.LogError($"Elastic search attempt failed [DELETE]: \n " +
            $"Entity: {entity.GetType().Name} ({indexId})\n" +
            $"Result: {response.IsValid}\n" +
            $"Debug: {response.DebugInformation}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}", response.OriginalException);
        }
        else
        {
          OeCore.LogDebug($"Elastic search complete [DELETE]: \n " +
            $"Entity: {entity.GetType().Name} ({indexId})\n" +
            $"Result: {response.IsValid}\n" +
            $"Exception: {response.OriginalException?.Message}\n" +
            $"StackTrace: {response.OriginalException?.StackTrace}", response.OriginalException);
        }

        return response;
      }

      return null;
    }

    /// <summary>
    /// Derives a type's index name from a fresh instance. Activator.CreateInstance needs a public
    /// parameterless constructor and throws otherwise.
    /// </summary>
    public static string FindDefaultSearchIndexName(this Type type)
    {
      return FindSearchIndexName(Activator.CreateInstance(type));
    }

    /// <summary>
    /// Returns the lowercase type name when the object's SearchIndexAllowed property reads as true
    /// (default false). The type must also be a BaseEntity subclass or have a non-empty
    /// BaseEntityTypeName. An OSiteProduct that allows indexing maps to "ositeproduct". Any other
    /// case is logged and thrown.
    /// </summary>
    private static string FindSearchIndexName(object entity)
    {
      var searchIndexName = string.Empty;
      var entityObj = entity;
      // The comparison is exact, so only a plain ResponseMessage is unwrapped to its Data before
      // the checks.
      if (entity?.GetType() == typeof(ResponseMessage))
      {
        entityObj = (entity as ResponseMessage)?.Data;
      }

      if (BooleanUtils.GetBooleanValueFromObject(entityObj?.GetPropertyValue("SearchIndexAllowed"), false))
      {
        var entityType = entityObj.GetType();
        // IsSubclassOf is false for BaseEntity itself, so an instance of the base type falls
        // through to the BaseEntityTypeName check.
        if (entityType.IsSubclassOf(typeof(BaseEntity)))
        {
          searchIndexName += entityType.Name.ToLower();
          return searchIndexName;
        }

        if (entityObj.GetPropertyValue("BaseEntityTypeName").GetStringValueOrEmpty(true).IsNotNullOrEmpty())
        {
          searchIndexName += entityType.Name.ToLower();
          return searchIndexName;
        }
      }

      // A null object, or one with indexing off, lands here too. The message then names its type,
      // or nothing for null.
      var ex = new NotImplementedException($"Unable to detect default Elastic Search Index name for type " +
        $"{entityObj?.GetType()?.Name}");
      OeCore.LogDebug(ex.Message, ex);
      throw ex;
    }

    /// <summary>
    /// Two objects count as equal when their JSON serializations are equal strings. If either is
    /// null the result is false, so two nulls are not the same.
    /// </summary>
    public static bool IsSameInJson(object object1, object object2)
    {
      return object1 != null && object2 != null &&
        object1.JsonSerialize()?.Equals(object2.JsonSerialize()) == true;
    }
  }
}

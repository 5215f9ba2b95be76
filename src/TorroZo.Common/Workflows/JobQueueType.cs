/*
 * Names the queues a job can go to; OeCore.QueueJob sends a member's name as text rather than its
 * number, so renaming a member changes what the worker receives while reordering does not.
 */
namespace TorroZo.Common.Workflows;

// The queues of the job worker (another program) that OeCore.QueueJob feeds.
public enum JobQueueType
{
    /// <summary>
    /// Being first, this is the default that QueueJob&lt;T&gt; sends when no queue type is given.
    /// </summary>
    Reindex,
    ReIndexEntity,
    ReindexElasticData,
    UpdatePlatformIndex,
    IndexItem,
    IndexProduct,
    ProductIndexing,
    CatalogProductIndexing,
    ElasticIndexUpdate,
    DeleteSearchableEntity,
    SyncProduct,
    ProductOperation,
    SiteContent_Update,
    SiteNavigationItem,
    RemoteEntityCacheRefresh,
    UpdateMessageSearchIndex,
    Shipping,
    Custom,
    WebModelReload,
    WorkspaceVersioning,
    TorroZoMailSMTPCourierResendFromQuarantine,
    ReindexThemeSettingValues,
    ReindexSiteSettingValues,
    ReindexSiteContentSettingValues,
    PromotionCheckAfterUpdate,
    PopulateCustomerNameAndAddress,
    ImportExport,
    CustomerCreatedOnStripe
}

/*
 * Describes a stored file of an account and site by its parent, name, extension, storage category
 * and direct access path, and builds a key for finding a file by that path.
 * FileItemAssociationData carries the owner, the storage category and the ids of the records an
 * upload is attached to, from site content and products to orders, customers, leads and import or
 * export settings.
 */
namespace TorroZo.Common.Storage;

// A stored file (or folder) of an account.
public class FileItem : BaseEntity
{
    public long AccountId { get; set; }

    public long SiteId { get; set; }

    public long ParentFileId { get; set; }

    public string Name { get; set; }

    public string FileExtensionName { get; set; }

    public int FileType { get; set; }

    public StorageType StorageType { get; set; }

    public string DirectAccessPath { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime LastTimeModifiedUtc { get; set; }

    /// <summary>
    /// Builds "{accountId}_{path}" with the path lower-cased but not trimmed; account 5 and
    /// "/Img/A.png" give "5_/img/a.png", and a null path leaves "5_".
    /// </summary>
    public static string GetFileDirectAccessIndexId(long accountId, string directAccessPath) =>
        $"{accountId}_{directAccessPath?.ToLower()}";
}

public class FileItemCollection : BaseEntityCollection<FileItem>
{
}

public enum StorageType
{
    General,
    SiteContentPicture,
    FeedsTemplate,
    ServerSiteBackup,
    FeedsJs,
    ExportGenerated,
    ImportDefinition,
    ProductPicture,
    Contact,
    Target,
    Feeds,
    Others
}

// The owner and the records that files are attached to.
public class FileItemAssociationData
{
    public long OwnerAccountId { get; set; }

    public StorageType StorageType { get; set; }

    public long ParentFileItemId { get; set; }

    public string FileExtensionNames { get; set; }

    public long SiteId { get; set; }

    public long SiteContentId { get; set; }

    public bool IsSiteContentFeatureImage { get; set; }

    public long ProductId { get; set; }

    public long ProductVariantId { get; set; }

    public long OrderId { get; set; }

    public long QuotationId { get; set; }

    public long InvoiceId { get; set; }

    public long SubscriptionId { get; set; }

    public long ContractId { get; set; }

    public long ContactId { get; set; }

    public long CustomerId { get; set; }

    public long LeadId { get; set; }

    public long TargetId { get; set; }

    public long OpportunityId { get; set; }

    public long CampaignId { get; set; }

    public ImportExportConfig ImportExportConfig { get; set; }
}

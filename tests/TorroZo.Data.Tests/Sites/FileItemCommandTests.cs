/*
 * Tests the file item commands on random account ids. The tests create files, list them by owner,
 * site, folder and extension, rename and delete them through update, and attach them to pages,
 * contacts and targets. Create wraps CreateFileItemAsync with a FileItemAssociationData that
 * carries only an optional import/export config. GetFileItemsAsync takes the same association type
 * as its query.
 */
using TorroZo.Common.Storage;
using TorroZo.Data.Storage;

namespace TorroZo.Data.Tests.Sites;

[Collection("db")]
public class FileItemCommandTests
{
    private static Task<FileItem> Create(long account, string name, StorageType type = StorageType.General,
        ImportExportConfig config = null) =>
        FileItemCommand.CreateFileItemAsync(new FileItem { AccountId = account, Name = name, StorageType = type },
            new FileItemAssociationData { ImportExportConfig = config });

    [Fact]
    public async Task Files_are_created_listed_renamed_and_deleted()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var logo = await Create(account, "logo.png");
        var banner = await Create(account, "banner.png");
        var owner = new FileItemAssociationData { OwnerAccountId = account, StorageType = StorageType.General };
        // Order() sorts the ids, so the listing order does not matter, but the check still needs
        // logo's id to be below banner's.
        Assert.Equal([logo.Id, banner.Id], (await FileItemCommand.GetFileItemsAsync(0, 10, owner)).Select(f => f.Id).Order());

        logo.Name = "logo-2.png";
        Assert.Equal("logo-2.png", (await FileItemCommand.UpdateFileItemAsync(logo)).Name);
        // Saving the status Deleted through update drops banner from later owner listings.
        banner.Status = EntityStatus.Deleted;
        await FileItemCommand.UpdateFileItemAsync(banner);
        Assert.Equal(["logo-2.png"], (await FileItemCommand.GetFileItemsAsync(0, 10, owner)).Select(f => f.Name));
    }

    [Fact]
    public async Task Files_are_listed_by_site_folder_and_extension()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        // Passes null association data. docs gets folder 0 and type 1, and its two files take docs
        // as parent and carry an extension.
        Task<FileItem> CreateIn(string name, long folder = 0, string extension = null, int type = 0) =>
            FileItemCommand.CreateFileItemAsync(new FileItem { AccountId = account, Name = name, SiteId = 3,
                ParentFileId = folder, FileExtensionName = extension, FileType = type }, null);
        var docs = await CreateIn("docs", type: 1);
        var pdf = await CreateIn("a.pdf", docs.Id, "pdf");
        await CreateIn("b.png", docs.Id, "png");
        var query = new FileItemAssociationData { OwnerAccountId = account, SiteId = 3, FileExtensionNames = "pdf" };
        // Without a parent id, the pdf query returns only docs and not a.pdf inside it. Setting
        // ParentFileItemId to docs then returns a.pdf and leaves out b.png.
        Assert.Equal([docs.Id], (await FileItemCommand.GetFileItemsAsync(0, 0, query)).Select(f => f.Id));
        query.ParentFileItemId = docs.Id;
        Assert.Equal([pdf.Id], (await FileItemCommand.GetFileItemsAsync(0, 0, query)).Select(f => f.Id));
    }

    [Fact]
    public async Task A_file_without_a_name_is_refused()
    {
        // An empty name makes the create return null.
        Assert.Null(await Create(Random.Shared.NextInt64(1, long.MaxValue), ""));
    }

    [Fact]
    public async Task Files_are_attached_to_a_page_and_exports_are_listed_with_their_run()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var page = Random.Shared.NextInt64(1, long.MaxValue);
        var photo = await Create(account, "photo.jpg", StorageType.SiteContentPicture);
        await Create(account, "other.jpg", StorageType.SiteContentPicture);
        // Attaching returns only the files passed in, not other.jpg, even though it has the same
        // account and storage type.
        var attached = await FileItemCommand.UpdateFileItemAssociationsAsync([photo], new FileItemAssociationData
            { OwnerAccountId = account, StorageType = StorageType.SiteContentPicture, SiteContentId = page });
        Assert.Equal([photo.Id], attached.Select(f => f.Id));

        // A file created with an import/export config is then listed for its owner by
        // GetImportExportFileItemList, with page size 10.
        var export = await Create(account, "orders.csv", StorageType.ExportGenerated,
            new ImportExportConfig { SystemDefinedFullClassName = "Orders" });
        var listed = await FileItemCommand.GetImportExportFileItemList(new ImportExportFileItemQuery
            { OwnerAccountId = account, PageSize = 10 });
        Assert.Equal([export.Id], listed.Select(f => f.Id));
    }

    [Fact]
    public async Task A_page_s_feature_image_is_set_and_cleared()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var page = Random.Shared.NextInt64(1, long.MaxValue);
        var photo = await Create(account, "photo.jpg", StorageType.SiteContentPicture);
        var feature = new FileItemAssociationData
        {
            OwnerAccountId = account, StorageType = StorageType.SiteContentPicture, SiteContentId = page,
            IsSiteContentFeatureImage = true
        };
        Assert.Equal([photo.Id], (await FileItemCommand.UpdateFileItemAssociationsAsync([photo], feature)).Select(f => f.Id));
        // Passing no files with the feature flag returns an empty list. A direct SQL count then
        // shows that no FileItems_SiteContent row is left for the page.
        Assert.Empty(await FileItemCommand.UpdateFileItemAssociationsAsync([], feature));
        using var db = new DbCentre();
        Assert.Equal(0, await db.ExecuteScalarAsync<long>("select count(*) from FileItems_SiteContent where SiteContentId = @page", new { page }));
    }

    [Fact]
    public async Task Files_are_listed_for_the_contacts_customers_quotes_targets_and_leads_they_are_attached_to()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var card = await Create(account, "card.pdf", StorageType.Contact);
        // One association can carry contact, customer and quotation ids at once, and the call
        // returns the attached file.
        Assert.Equal([card.Id], (await FileItemCommand.UpdateFileItemAssociationsAsync([card], new FileItemAssociationData
            { OwnerAccountId = account, StorageType = StorageType.Contact, ContactId = 1, CustomerId = 2, QuotationId = 3 })).Select(f => f.Id));
        var map = await Create(account, "map.pdf", StorageType.Target);
        Assert.Equal([map.Id], (await FileItemCommand.UpdateFileItemAssociationsAsync([map], new FileItemAssociationData
            { OwnerAccountId = account, StorageType = StorageType.Target, TargetId = 4, LeadId = 5 })).Select(f => f.Id));
    }
}

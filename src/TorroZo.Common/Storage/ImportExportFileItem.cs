namespace TorroZo.Common.Storage;

// Which import or export a file is for.
public class ImportExportConfig
{
    public string SystemDefinedFullClassName { get; set; }
}

// The SQL reads 0 as pending and 10 as in progress.
public enum ImportExportFileResult
{
    Pending = 0,
    InProgress = 10
}

// An import or export file with its run (vw_ImportExportFileItems).
public class ImportExportFileItem : BaseEntity
{
}

public class ImportExportFileItemCollection : BaseEntityCollection<ImportExportFileItem>
{
}

public class ImportExportFileItemQuery
{
    public long OwnerAccountId { get; set; }

    public string NameKeywords { get; set; }

    public string SystemDefinedFullClassName { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// The import or export run of a file (FileItems_ImportExport); the config is stored as JSON.
[RestmeTable("FileItems_ImportExport", ExcludedColumns = new[] { nameof(Id), nameof(Status) })]
public class FileItemImportExportAssociation : BaseEntity
{
    public long FileItemId { get; set; }

    public bool IsImport { get; set; }

    public string SystemDefinedFullClassName { get; set; }

    public string ImportExportConfigJson { get; set; }

    public ImportExportConfig ImportExportConfig
    {
        get => ImportExportConfigJson.JsonDeserialize<ImportExportConfig>();
        set => ImportExportConfigJson = value?.JsonSerialize();
    }

    public ImportExportFileResult ExecutionResult { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? EndedOnUtc { get; set; }

    public string LastExecutionLog { get; set; }
}

public class FileItemImportExportAssociationCollection : BaseEntityCollection<FileItemImportExportAssociation>
{
}

/*
 * Maps a FileItems_SiteContent row linking a file item to site content, with a feature-image flag.
 * Id and Status are excluded, and a matching collection type is declared.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Storage.Entities;

[RestmeTable("FileItems_SiteContent", ExcludedColumns = new[]
{
	nameof(BaseEntity.Id),
	nameof(BaseEntity.Status),
})]
public class FileItemSiteContentAssociation : BaseEntity
{
	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long FileItemId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SiteContentId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public bool IsFeatureImage { get; set; }
}

public class FileItemSiteContentAssociationCollection : BaseEntityCollection<FileItemSiteContentAssociation>
{
}

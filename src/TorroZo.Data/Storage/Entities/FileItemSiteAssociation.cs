/*
 * Maps a FileItems_Site row linking a file item to a site, with Id and Status excluded. A matching
 * collection type is also declared.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Storage.Entities;

[RestmeTable("FileItems_Site", ExcludedColumns = new[]
{
	nameof(BaseEntity.Id),
	nameof(BaseEntity.Status),
})]
public class FileItemSiteAssociation : BaseEntity
{
	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long FileItemId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SiteId { get; set; }
}

public class FileItemSiteAssociationCollection : BaseEntityCollection<FileItemSiteAssociation>
{
}

/*
 * Maps a row of EntityCategories_SiteNavigation by extending EntityCategoryAssociation. It adds a
 * content type, linked content, post category, menu, picture and product ids, display flags and
 * HTML fields. The table attribute lists the inherited Id and Status as excluded columns.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Sites;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Sites;

[RestmeTable("EntityCategories_SiteNavigation", ExcludedColumns = new[]
{
	nameof(BaseEntity.Id),
	nameof(BaseEntity.Status)
})]
public class OSiteNavigationItemAssociation : EntityCategoryAssociation
{
	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public OSiteContentType SiteContentType { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SiteContentId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SitePostCategoryId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SiteMenuId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public bool IsSiteHomePage { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public bool IsPromotionPage { get; set; }

	// Holds the promotion ids in one text column.
	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public string PromotionIdsInString { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public string CssClasses { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public bool HideInDisplay { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long FeaturePictureId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public string Html { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public string HtmlContent { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.ForeignKey)]
	public long SiteProductId { get; set; }

	[RestmeDbColumn(RestmeDbColumnType.NormalColumn)]
	public string FeatureDescription { get; set; }
}

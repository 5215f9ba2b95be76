/*
 * Maps rows of the Languages_Sites table, each pairing one language with one site, with the Id and
 * Status columns excluded from the mapping.
 */
namespace TorroZo.Data.Languages.Entities;

[RestmeTable("Languages_Sites", ExcludedColumns = new[] { "Id", "Status" })]
public class SiteLanguageAssociation : BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.INT, null, "LanguageId")]
    public long LanguageId { get; set; }

    [RestmeDbColumn(RestmeDbColumnType.INT, null, "SiteId")]
    public long SiteId { get; set; }
}

public class SiteLanguageAssociationCollection : BaseEntityCollection<SiteLanguageAssociation>
{
}

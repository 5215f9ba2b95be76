/*
 * Maps a Countries_SalesChannels row linking a country to a sales channel, excluding the Id and
 * Status columns; AssociateCountryToSalesChannelAsync fetches these rows to decide inserts and
 * deletes.
 */
namespace TorroZo.Data.Countries;

[RestmeTable(tableName:"Countries_SalesChannels", ExcludedColumns = new []{"Id", "Status"})]
public class CountryInSalesChannelAssociation : BaseEntity
{
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long CountryId { get; set; }
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long SalesChannelId { get; set; }
}

public class CountryInSalesChannelAssociationCollection : BaseEntityCollection<CountryInSalesChannelAssociation>
{

}

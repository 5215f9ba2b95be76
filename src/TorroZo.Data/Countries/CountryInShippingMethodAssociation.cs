/*
 * Maps a ShippingMethods_Countries row linking a country to a shipping method, excluding Id and
 * Status; IsExclusion marks links that GetEnabledCountriesByShippingMethodAsync leaves out.
 */
namespace TorroZo.Data.Countries;

[RestmeTable(tableName:"ShippingMethods_Countries", ExcludedColumns = new []{"Id", "Status"})]
public class CountryInShippingMethodAssociation : BaseEntity
{
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long CountryId { get; set; }
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long ShippingMethodId { get; set; }
    [RestmeDbColumn(type: default)]
    public bool IsExclusion { get; set; }
}

/*
 * Maps a Countries_Accounts row linking a country to an account, excluding the Id and Status
 * columns; AssociateCountryToAccountAsync reconciles these rows.
 */
namespace TorroZo.Data.Countries;

[RestmeTable(tableName:"Countries_Accounts", ExcludedColumns = new []{"Id", "Status"})]
public class CountryInAccountAssociation : BaseEntity
{
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long CountryId { get; set; }
    [RestmeDbColumn(type: RestmeDbColumnType.UInt64)]
    public long AccountId { get; set; }
}

public class CountryInAccountAssociationCollection : BaseEntityCollection<CountryInAccountAssociation>
{

}

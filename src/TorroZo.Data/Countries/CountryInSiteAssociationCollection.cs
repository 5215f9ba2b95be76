/*
 * Typed collection of CountryInSiteAssociation entities, adding nothing to BaseEntityCollection.
 */
namespace TorroZo.Data.Countries
{
    public class CountryInSiteAssociationCollection  : BaseEntityCollection<CountryInSiteAssociation>
    {
        public CountryInSiteAssociationCollection()
        {
        }
    }
}

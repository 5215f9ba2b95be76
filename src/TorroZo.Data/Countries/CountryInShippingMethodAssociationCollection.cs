/*
 * Typed collection of CountryInShippingMethodAssociation entities, adding nothing to
 * BaseEntityCollection.
 */
namespace TorroZo.Data.Countries
{
    public class CountryInShippingMethodAssociationCollection : BaseEntityCollection<CountryInShippingMethodAssociation>
    {
        public CountryInShippingMethodAssociationCollection()
        {
        }
    }
}

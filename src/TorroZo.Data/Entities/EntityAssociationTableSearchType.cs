/*
 * Selects which entity table a search targets. EntityFieldValueTable implicitly takes the value 0.
 */
namespace TorroZo.Data.Entities
{
    public enum EntityAssociationTableSearchType
    {
        EntityFieldValueTable,
        EntityFieldTable = 10,
        EntityFieldGroupTable = 20,
        CustomEntityTable = 30,
        EntityCategoryTable = 40
    }
}

/*
 * Maps three link tables that pair an entity id with a field, a field group or a field value. Each
 * class excludes the Id and Status columns, so a row consists only of its two associated keys.
 */
using TorroZo.Common.Entities;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Entities
{
    [RestmeTable("EntityFields_NoDirectUse", ExcludedColumns = new[] { "Id", "Status" })]
    public class EntityFieldAssociation : BaseEntity
    {
        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityFieldId")]
        public long EntityFieldId { set; get; }

        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityId")]
        public long EntityId { set; get; }
    }

    [RestmeTable("EntityFieldGroups_NoDirectUse", ExcludedColumns = new[] { "Id", "Status" })]
    public class EntityFieldGroupAssociation : BaseEntity
    {
        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityFieldGroupId")]
        public long EntityFieldGroupId { set; get; }

        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityId")]
        public long EntityId { set; get; }
    }


    /// <summary>
    /// The value link also serves as a base class: a subclass can point at its own table through
    /// RestmeTable and add more keys.
    /// </summary>
    [RestmeTable("EntityFieldValues_NoDirectUse", ExcludedColumns = new[] { "Id", "Status" })]
    public class EntityFieldValueAssociation : BaseEntity
    {
        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityFieldValueId")]
        public long EntityFieldValueId { set; get; }

        [RestmeDbColumn(RestmeDbColumnType.AssociatedKey, null, "EntityId")]
        public long EntityId { set; get; }
    }
}

/*
 * Maps a link between an entity and a field value onto the EntityFieldValues_ProductVariant table,
 * with Id and Status excluded as columns.
 */
using TorroZo.Restme;

namespace TorroZo.Data.Products;

[RestmeTable("EntityFieldValues_ProductVariant", ExcludedColumns = new[] { "Id", "Status" })]
public class ProductVariantValueAssociation : BaseEntity
{
    [RestmeDbColumn(RestmeDbColumnType.MapFromSql, ColumnName = "EntityId")]
    public long EntityId { get; set; }
    [RestmeDbColumn(RestmeDbColumnType.MapFromSql, ColumnName = "EntityFieldValueId")]
    public long EntityFieldValueId { get; set; }
}

public class ProductVariantValueAssociationCollection : BaseEntityCollection<ProductVariantValueAssociation>
{
    
}

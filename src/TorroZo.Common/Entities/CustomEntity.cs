/*
 * A custom entity of an account, with its kind, owner id and UTC creation and update times.
 * CustomEntityType has no explicit numbers, so its members count from None = 0 to
 * ProductSpecificationLink = 9, and a new entity's type defaults to None.
 */
namespace TorroZo.Common.Entities;

public class CustomEntity : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public CustomEntityType CustomEntityType { get; set; }
    public long OwnerId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class CustomEntityCollection : BaseEntityCollection<CustomEntity>
{
}

// ProductSpecificationLink: a product's specification template, linked to the product through
// Entities_CustomEntities_Product_ProductSpecification.
public enum CustomEntityType
{
    None,
    General,
    Page,
    Post,
    PageArchive,
    PostArchive,
    SiteArchive,
    Product,
    ProductVariant,
    ProductSpecificationLink
}

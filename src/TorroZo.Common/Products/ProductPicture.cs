/*
 * Defines a picture of a product or of one of its variants, stored as a file item, with its name,
 * sort order and default flag. It also holds the entity status of its product and of its variant.
 * The search query finds pictures by product, variant, file item or name, and can limit the
 * results by variant assignment and product status.
 */
namespace TorroZo.Common.Products;

public class ProductPicture : BaseEntity
{
    public long FileItemId { get; set; }
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public string Name { get; set; }
    public int SortOrder { get; set; }
    public bool IsDefaultPicture { get; set; }
    public EntityStatus ProductStatus { get; set; }
    public EntityStatus ProductVariantStatus { get; set; }
}

public class ProductPictureCollection : BaseEntityCollection<ProductPicture>
{
}

public class ProductPictureSearchQuery
{
    public long ProductId { get; set; }
    public long ProductVariantId { get; set; }
    public long AssociatedFileItemId { get; set; }
    public string NameKeywords { get; set; }
    public bool ExcludeVariantAssignedPictures { get; set; }
    public bool ExcludeInactiveProductPictures { get; set; }
    public bool IncludeOnlyVariantAssignedPictures { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public bool SkipCache { get; set; }
}

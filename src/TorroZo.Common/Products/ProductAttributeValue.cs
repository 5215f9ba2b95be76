namespace TorroZo.Common.Products;

public class ProductAttributeValue : BaseEntity
{
    /// <summary>
    /// The statuses of the product and of the variant this value belongs to.
    /// </summary>
    public EntityStatus ProductStatus { get; set; }
    public EntityStatus ProductVariantStatus { get; set; }
}

/// <summary>
/// For example, product 7 with variant 0 gives "product_7_variant_0".
/// </summary>
public class ProductAttributeValueCollection : BaseEntityCollection<ProductAttributeValue>
{
    // The cache key of a product's (or one of its variants') attribute values.
    public static string GetProductAttributeValuesByProduct(long productId, long variantId) =>
        $"product_{productId}_variant_{variantId}";
}

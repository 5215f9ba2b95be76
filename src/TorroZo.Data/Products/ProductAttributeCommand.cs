using TorroZo.Common.Products;

namespace TorroZo.Data.Products;

public static class ProductAttributeCommand
{
    // The active attribute values of a product or of one of its variants, narrowed to an account and an
    // attribute when given. A product's or variant's whole set is read from the cache unless the cache is
    // skipped, and what the database gives for it goes to the cache.
    public static async Task<ProductAttributeValueCollection> GetAttributeValuesAsync(long accountId, long productId,
        long productVariantId, long attributeId, bool skipCache = false)
    {
        if (productId <= 0 && productVariantId <= 0)
        {
            return new ProductAttributeValueCollection();
        }

        var wholeSet = accountId <= 0 && attributeId <= 0;
        var indexId = ProductAttributeValueCollection.GetProductAttributeValuesByProduct(productId, productVariantId);
        if (wholeSet && !skipCache)
        {
            var cached = await PlatformIndex.GetFromIndexAsync<ProductAttributeValue, ProductAttributeValueCollection>(
                indexId);
            if (cached != null)
            {
                return cached;
            }
        }

        var condition = "status = @Status and ISNULL(productStatus,10) = 10 and ISNULL(productVariantStatus,10) = 10";
        if (accountId > 0)
        {
            condition += " and accountId = @accountId";
        }

        if (productId > 0)
        {
            condition += " and productId = @productId";
        }

        if (productVariantId > 0)
        {
            condition += " and productVariantId = @productVariantId";
        }

        if (attributeId > 0)
        {
            condition += " and entityFieldId = @attributeId";
        }

        using var db = new DbCentre();
        var values = await db.ProductAttributeValues.Query(condition)
            .Params(new { Status = EntityStatus.Active, accountId, productId, productVariantId, attributeId })
            .FetchAsync<ProductAttributeValue, ProductAttributeValueCollection>();
        if (wholeSet)
        {
            await PlatformIndex.IndexItAsync<ProductAttributeValue, ProductAttributeValueCollection>(values, indexId);
        }

        return values;
    }
}

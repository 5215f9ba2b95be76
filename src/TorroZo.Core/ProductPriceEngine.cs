using TorroZo.Data.Products;

namespace TorroZo;

public class ProductPriceEngine
{
    // Reloads a variant, with its tier prices, from the database into the cache that GetVariantAsync reads.
    public async Task RefreshCacheForProductVariantAsync(long productVariantId)
    {
        var variant = await ProductVariantCommand.GetVariantAsync(productVariantId, skipCache: true);
        if (variant?.Id > 0)
        {
            await variant.IndexItAsync();
        }
    }
}

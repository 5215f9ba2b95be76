using TorroZo.Data.Inventory;
using TorroZo.Data.Products;

namespace TorroZo;

public class InventoryEngine
{
    // Reloads the stocks of a variant's product from the database into the cache.
    public async Task RebuildCachedInventoryAsync(long productVariantId)
    {
        var variant = await ProductVariantCommand.GetVariantAsync(productVariantId, skipCache: true);
        if (variant?.Id > 0)
        {
            await ProductStockCommand.GetProductStocksAsync(0, 0, variant.AccountId, variant.ProductId, variant.Id,
                skipCache: true);
        }
    }
}

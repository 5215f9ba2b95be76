namespace TorroZo;

// The engines that keep the cached prices and stock of the products in step with the database.
public partial class OeCore
{
    public ProductPriceEngine ProductPriceEngine { get; } = new();

    public InventoryEngine InventoryEngine { get; } = new();
}

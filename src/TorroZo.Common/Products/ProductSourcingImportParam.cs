namespace TorroZo.Common.Products;

// What the import of a promoter's product into another account needs.
public class ProductSourcingImportParam
{
    public long ProductId { get; set; }
    public long AccountId { get; set; }
    public long ProductCategoryId { get; set; }
    public long TaxCategoryId { get; set; }
    public long PriceGroupId { get; set; }
}

/*
 * Defines one line of a sales order: product, product and variant SKUs, quantity and subtotal with
 * tax. It links to its order through OrderId and to a shipping rate group.
 */
namespace TorroZo.Common.Sales;

public class SalesOrderItem : BaseEntity
{
    public long OrderId { get; set; }

    public long ProductId { get; set; }

    public string ProductSku { get; set; }

    public string ProductVariantSku { get; set; }

    public decimal Quantity { get; set; }

    public long ShippingRateGroupId { get; set; }

    public decimal SubtotalExclTax { get; set; }

    public decimal SubtotalTax { get; set; }
}

public class SalesOrderItemCollection : BaseEntityCollection<SalesOrderItem>
{
}

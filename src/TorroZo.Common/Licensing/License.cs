/*
 * A license tied to a product and a product variant, with a collection.
 */
namespace TorroZo.Common.Licensing;

public class License : BaseEntity
{
    public string Name { get; set; }
    public string SysIdentifier { get; set; }
    public long AssociatedProductId { get; set; }
    public long AssociatedProductVariantId { get; set; }
}

public class LicenseCollection : BaseEntityCollection<License>
{
}

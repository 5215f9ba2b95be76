/*
 * Typed collection of shipping-method-to-site association rows, adding nothing to its base
 * collection.
 */
namespace TorroZo.Common.Shipping;

public class ShippingMethodSiteAssociationCollection():
    TorroZo.BaseEntityCollection<ShippingMethodSiteAssociation>();

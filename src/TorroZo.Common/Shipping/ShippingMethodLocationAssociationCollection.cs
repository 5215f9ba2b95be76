/*
 * Typed collection of shipping-method-to-location association rows, adding nothing to its base
 * collection.
 */
namespace TorroZo.Common.Shipping;

public class ShippingMethodLocationAssociationCollection(): TorroZo.BaseEntityCollection<ShippingMethodLocationAssociation>();

/*
 * Typed collection of shipping-method-to-country association rows, adding nothing to its base
 * collection.
 */
namespace TorroZo.Common.Shipping;

public class ShippingMethodCountryAssociationCollection() : TorroZo.BaseEntityCollection<ShippingMethodCountryAssociation>();

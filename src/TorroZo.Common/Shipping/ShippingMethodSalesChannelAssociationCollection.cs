/*
 * Typed collection of shipping-method-to-sales-channel association rows, adding nothing to its
 * base collection.
 */
namespace TorroZo.Common.Shipping;

public class ShippingMethodSalesChannelAssociationCollection() :
    TorroZo.BaseEntityCollection<ShippingMethodSalesChannelAssociation>();

/*
 * Typed collection of product picture file item association rows, adding nothing to its base
 * collection.
 */
namespace TorroZo.Data;

public class ProductPictureFileItemAssociationCollection():
    BaseEntityCollection<ProductPictureFileItemAssociation>();

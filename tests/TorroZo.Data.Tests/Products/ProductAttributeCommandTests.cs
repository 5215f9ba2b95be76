/*
 * Builds a Colour attribute field with two values on a product by direct inserts, then links a
 * variant to one of them. It checks that attribute values can be listed for the whole product or
 * for a single variant. It also checks that removing the variant's only link leaves the variant
 * with no values.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Products;
using TorroZo.Data.Entities;
using TorroZo.Data.Products;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductAttributeCommandTests
{
    [Fact]
    public async Task A_product_lists_its_attribute_values_and_a_variant_only_its_own()
    {
        var account = Make.Account();
        var product = await Make.Product(account);
        using var db = new DbCentre();
        var colour = await db.EntityFields.Insert(new EntityField { Name = "Colour", Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        await db.EntityFieldsInProductAttributes.Insert(new EntityFieldAssociation { EntityId = product.Id, EntityFieldId = colour })
            .ExecuteAsync();
        var red = await db.EntityFieldValues.Insert(new EntityFieldValue { EntityFieldId = colour, Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        var blue = await db.EntityFieldValues.Insert(new EntityFieldValue { EntityFieldId = colour, Status = EntityStatus.Active })
            .ExecuteInsertAsync();
        var variant = await ProductVariantCommand.CreateVariantAsync(
            new ProductVariant { ProductId = product.Id, Name = "Red" }, [red]);

        // With the variant and the field both 0, the call returns every value of the product, here
        // Red and Blue; Order() keeps the order out of the check.
        var all = await ProductAttributeCommand.GetAttributeValuesAsync(0, product.Id, 0, 0, skipCache: true);
        Assert.Equal([red, blue], all.Select(v => v.Id).Order());
        // Naming both the variant and the field narrows the result to the value the variant was
        // created with.
        var own = await ProductAttributeCommand.GetAttributeValuesAsync(0, product.Id, variant.Id, colour);
        Assert.Equal([red], own.Select(v => v.Id));

        // Removes Red from the variant, its only attribute value, so the next listing for the
        // variant is empty.
        Assert.True(await ProductVariantCommand.DeleteVariantAttributeValueAsync(variant.Id, red));
        Assert.Empty(await ProductAttributeCommand.GetAttributeValuesAsync(account, product.Id, variant.Id, 0));
    }
}

/*
 * Checks the measure units of a single product. Extra units are added with a volume relative to
 * the product's base unit, listed together with it, filtered by unit group, changed and removed.
 * The base unit cannot be deleted or joined by a second base unit. Switching the base unit
 * rescales the remaining units.
 */
using TorroZo.Data.Inventory;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class ProductMeasureUnitCommandTests
{
    [Fact]
    public async Task A_product_gets_units_beside_its_base_unit_which_stays_alone_and_undeletable()
    {
        var account = Make.Account();
        var (piece, box, pack) = (await Make.Unit(account), await Make.Unit(account), await Make.Unit(account));
        var product = await Make.Product(account, unit: piece);

        // A box is set to hold 12 of the base unit Piece, and the result carries that volume.
        Assert.Equal(12, (await ProductMeasureUnitCommand.CreateUnitAsync(product.Id, box, 12, false)).VolumeToBaseUnit);
        await ProductMeasureUnitCommand.CreateUnitAsync(product.Id, pack, 6, false);
        var units = await ProductMeasureUnitCommand.GetUnitsAsync(0, 0, product.Id);
        // The base unit Piece comes back last, after the units added to it.
        Assert.Equal([box, pack, piece], units.Select(u => u.Id));
        Assert.True(units[2].IsBaseUnit);
        using (var db = new DbCentre())
            await db.ExecuteAsync("insert into MeasureUnitsInGroups values (@pack, 78)", new { pack });
        Assert.Equal([pack], (await ProductMeasureUnitCommand.GetUnitsAsync(0, 0, product.Id, unitGroupId: 78)).Select(u => u.Id));

        Assert.Equal(24, (await ProductMeasureUnitCommand.UpdateUnitAsync(product.Id, box, 24, false)).VolumeToBaseUnit);
        Assert.True(await ProductMeasureUnitCommand.DeleteUnitAsync(product.Id, pack));
        // Deleting the base unit is refused.
        Assert.False(await ProductMeasureUnitCommand.DeleteUnitAsync(product.Id, piece));
        Assert.Equal([box, piece], (await ProductMeasureUnitCommand.GetUnitsAsync(0, 0, product.Id)).Select(u => u.Id));
        // Adding Pack back with the last argument true throws while Piece is still the base unit.
        await Assert.ThrowsAsync<TorroZoDbException>(() => ProductMeasureUnitCommand.CreateUnitAsync(product.Id, pack, 1, true));
    }

    [Fact]
    public async Task Switching_the_base_unit_rescales_the_other_units()
    {
        var account = Make.Account();
        var (piece, box) = (await Make.Unit(account), await Make.Unit(account));
        var product = await Make.Product(account, unit: piece);
        await ProductMeasureUnitCommand.CreateUnitAsync(product.Id, box, 4, false);

        Assert.True((await ProductMeasureUnitCommand.SwitchBaseMeasureUnit(product.Id, box)).IsBaseUnit);
        Assert.True((await ProductMeasureUnitCommand.GetUnitAsync(product.Id, box)).IsBaseUnit);
        var old = await ProductMeasureUnitCommand.GetUnitAsync(product.Id, piece);
        // One box held 4 pieces, so with the box as base a piece is 1 / 4 = 0.25 box.
        Assert.Equal((false, 0.25m), (old.IsBaseUnit, old.VolumeToBaseUnit));
    }
}

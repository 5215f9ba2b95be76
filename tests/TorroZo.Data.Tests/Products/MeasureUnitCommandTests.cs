/*
 * Runs measure units for one fresh account through create, list, group filter, rename and delete.
 * It also checks that a unit with an empty name is refused.
 */
using TorroZo.Common.Inventory;
using TorroZo.Data.Inventory;

namespace TorroZo.Data.Tests.Products;

[Collection("db")]
public class MeasureUnitCommandTests
{
    [Fact]
    public async Task Units_are_created_listed_by_name_renamed_and_deleted()
    {
        var account = Make.Account();
        var piece = await MeasureUnitCommand.CreateUnitAsync(new MeasureUnit { AccountId = account, Name = "Piece" });
        var box = await MeasureUnitCommand.CreateUnitAsync(new MeasureUnit { AccountId = account, Name = "Box" });

        // Box comes back before Piece although it was created second, so this listing is not in
        // creation order.
        Assert.Equal([box.Id, piece.Id], (await MeasureUnitCommand.GetUnitsAsync(0, 10, account)).Select(u => u.Id));
        // Puts Piece into unit group 77 by a raw insert, so the group filter in the next call has
        // exactly one match.
        using (var db = new DbCentre())
            await db.ExecuteAsync("insert into MeasureUnitsInGroups values (@Id, 77)", new { piece.Id });
        Assert.Equal([piece.Id], (await MeasureUnitCommand.GetUnitsAsync(0, 10, account, 77)).Select(u => u.Id));
        box.Name = "Crate";
        Assert.Equal("Crate", (await MeasureUnitCommand.UpdateUnitAsync(box)).Name);
        Assert.True(await MeasureUnitCommand.DeleteUnitAsync(piece.Id));
        Assert.Equal([box.Id], (await MeasureUnitCommand.GetUnitsAsync(0, 10, account)).Select(u => u.Id));
        Assert.Null(await MeasureUnitCommand.CreateUnitAsync(new MeasureUnit { AccountId = account, Name = "" }));
    }
}

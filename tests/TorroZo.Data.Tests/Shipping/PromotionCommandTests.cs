/*
 * Checks promotions through PromotionCommand. Promotions are created per account and listed with
 * the name of their linked shipping method. Names must be unique within an account, both on create
 * and on update. The ready-made ConditionComplex filters and the EndOnUtc filter select promotions
 * by their start and end times. Each test uses a fresh random account, so only its own promotions
 * are listed.
 */
using TorroZo.Common.Promotions;
using TorroZo.Data.Promotions;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class PromotionCommandTests
{
    /// <summary>
    /// Lists the ids of the promotions that match a filter, in the order they are returned.
    /// </summary>
    private static async Task<IEnumerable<long>> Ids(PromotionFilter filter) =>
        (await PromotionCommand.GetPromotionsAsync(filter)).Select(p => p.Id);

    [Fact]
    public async Task Promotions_are_created_listed_with_their_links_names_and_renamed()
    {
        var account = Seed.Account();
        var method = await Seed.MethodAsync(account, "Courier");
        // Only Spring is linked to a shipping method, so only Spring gets a ShippingMethodName in
        // the listing.
        var first = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Spring", ShippingMethodId = method.Id });
        var second = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Summer" });

        var listed = await PromotionCommand.GetPromotionsAsync(new() { AccountId = account });
        // The later-created Summer comes first. The order does not follow the names, because
        // renaming it to Autumn at 139 leaves it first.
        Assert.Equal([(second.Id, null), (first.Id, "Courier")], listed.Select(p => (p.Id, p.ShippingMethodName)));
        // TotalRecordsCount is 2 because the random account holds only these two promotions.
        Assert.Equal(2, listed.TotalRecordsCount);

        second.Name = "Autumn";
        await PromotionCommand.UpdatePromotion(second);
        Assert.Equal(["Autumn", "Spring"], (await PromotionCommand.GetPromotionsAsync(new() { AccountId = account })).Select(p => p.Name));
    }

    [Fact]
    public async Task A_promotion_without_account_or_with_a_taken_name_is_refused()
    {
        var account = Seed.Account();
        // With no account, the call returns null rather than throwing.
        Assert.Null(await PromotionCommand.CreatePromotion(new() { Name = "Spring" }));
        var spring = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Spring" });
        var summer = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Summer" });
        await Assert.ThrowsAsync<TorroZoException>(() => PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Spring" }));
        summer.Name = "Spring";
        // Renaming Summer onto the existing name Spring throws, just as creating a second Spring
        // does.
        await Assert.ThrowsAsync<TorroZoException>(() => PromotionCommand.UpdatePromotion(summer));
        // Saving Spring under its own name succeeds, so the name check does not count the
        // promotion against itself.
        Assert.NotNull(await PromotionCommand.UpdatePromotion(spring));
    }

    [Fact]
    public async Task The_ready_made_conditions_pick_current_expired_and_code_only_promotions()
    {
        var account = Seed.Account();
        var now = DateTime.UtcNow;
        var current = await PromotionCommand.CreatePromotion(new()
            { AccountId = account, Name = "Current", StartFromUtc = now.AddDays(-1), EndOnUtc = now.AddDays(1) });
        var expired = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Expired", EndOnUtc = now.AddDays(-1) });
        // Coded starts tomorrow. This keeps it out of CurrentlyActive while RequiresPromotionCode
        // still selects it.
        var coded = await PromotionCommand.CreatePromotion(new()
            { AccountId = account, Name = "Coded", StartFromUtc = now.AddDays(1), RequirePromotionCode = true });

        Assert.Equal([current.Id], await Ids(new() { AccountId = account, CondComplex = ConditionComplex.CurrentlyActive }));
        Assert.Equal([expired.Id], await Ids(new() { AccountId = account, CondComplex = ConditionComplex.CurrentlyExpired }));
        Assert.Equal([coded.Id], await Ids(new() { AccountId = account, CondComplex = ConditionComplex.RequiresPromotionCode }));
    }

    [Fact]
    public async Task An_end_date_lists_the_promotions_still_running_then()
    {
        var account = Seed.Account();
        var now = DateTime.UtcNow;
        var week = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Week", EndOnUtc = now.AddDays(7) });
        await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Day", EndOnUtc = now.AddDays(1) });
        var open = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Open" });

        // The limit is three days from now. Week, which ends in seven days, and Open, which has no
        // end, are still running then. Day, which ends in one day, is not.
        Assert.Equal([open.Id, week.Id], await Ids(new() { AccountId = account, EndOnUtc = now.AddDays(3) }));
    }
}

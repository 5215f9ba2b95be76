/*
 * Checks promotion codes through PromotionCodeCommand: creating them under a promotion, listing
 * them by promotion or by account and status, updating them, and deleting them. An empty code
 * throws a TorroZoException, and deleting id 0 returns false.
 */
using TorroZo.Common.Promotions;
using TorroZo.Data.Promotions;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class PromotionCodeCommandTests
{
    [Fact]
    public async Task Codes_are_created_listed_by_promotion_used_up_and_deleted()
    {
        var account = Seed.Account();
        var promotion = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Codes" });
        var used = await PromotionCodeCommand.CreatePromotionCode(new() { PromotionId = promotion.Id, Code = "USED", UsageLimit = 1, Usage = 1 });
        var open = await PromotionCodeCommand.CreatePromotionCode(new() { PromotionId = promotion.Id, Code = "OPEN" });

        async Task<IEnumerable<long>> Ids(PromotionCodeFilter filter) =>
            (await PromotionCodeCommand.GetPromotionCodesAsync(filter)).Select(c => c.Id);
        // The later-created OPEN comes back before USED.
        Assert.Equal([open.Id, used.Id], await Ids(new() { PromotionId = promotion.Id }));
        // Effective leaves out USED, whose Usage of 1 has reached its UsageLimit of 1.
        var effective = new PromotionCodeFilter { AccountId = account, Sta = PromotionCodeSta.Effective };
        Assert.Equal([open.Id], await Ids(effective));

        // With the limit raised to 2, USED has one use left and counts as effective again.
        used.UsageLimit = 2;
        await PromotionCodeCommand.UpdatePromotionCode(used);
        Assert.Equal([open.Id, used.Id], await Ids(effective));
        Assert.True(await PromotionCodeCommand.DeletePromotionCodeAsync(open.Id));
        // Both codes are named, but OPEN is now deleted, so the Active filter leaves only USED.
        Assert.Equal([used.Id], await Ids(new() { PromotionId = promotion.Id, PromotionCodes = ["USED", "OPEN"], Status = EntityStatus.Active }));
    }

    [Fact]
    public async Task An_empty_code_is_refused()
    {
        var error = await Assert.ThrowsAsync<TorroZoException>(() => PromotionCodeCommand.CreatePromotionCode(new() { PromotionId = 1 }));
        Assert.Equal("Code is empty", error.Message);
        Assert.False(await PromotionCodeCommand.DeletePromotionCodeAsync(0));
    }
}

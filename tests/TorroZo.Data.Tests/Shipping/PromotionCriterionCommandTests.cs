/*
 * Checks promotion criteria through PromotionCriterionCommand. Criteria are created, listed by
 * promotion or by account, changed, and deleted. The per-account list is also read from a cache
 * that is refreshed in the background, so those reads use ReadUntil to poll until the expected
 * number of criteria shows up. Cached lists can further be filtered by item quantity and order
 * value.
 */
using TorroZo.Common.Promotions;
using TorroZo.Data.Promotions;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class PromotionCriterionCommandTests
{
    // The account's cache is refreshed in the background: reads until the given number of criteria comes back.
    private static async Task<PromotionCriterionCollection> ReadUntil(int count, Func<Task<PromotionCriterionCollection>> read)
    {
        PromotionCriterionCollection found = null;
        // Polls at most 50 times at 20 ms each, about one second. Since found starts as null, the
        // loop reads at least once. If the count never matches, the last read is returned and the
        // caller's assertion fails.
        for (var tries = 0; tries < 50 && found?.Count != count; tries++)
        {
            await Task.Delay(20);
            found = await read();
        }
        return found;
    }

    [Fact]
    public async Task Criteria_are_created_listed_by_promotion_and_account_changed_and_deleted()
    {
        var account = Seed.Account();
        var promotion = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Bulk" });
        var few = await PromotionCriterionCommand.CreatePromotionCriterion(new() { AccountId = account, PromotionId = promotion.Id, MaximumItemQuantity = 9 });
        var many = await PromotionCriterionCommand.CreatePromotionCriterion(new() { AccountId = account, PromotionId = promotion.Id, MaximumItemQuantity = 99 });

        // SkipCache reads straight from storage, so the two new criteria are seen at once, the
        // later-created one first.
        var listed = await PromotionCriterionCommand.GetPromotionCriteriaAsync(new() { SkipCache = true, PromotionId = promotion.Id });
        Assert.Equal([(many.Id, account), (few.Id, account)], listed.Select(c => (c.Id, c.AccountId)));

        many.MaximumItemQuantity = 50;
        await PromotionCriterionCommand.UpdatePromotionCriterion(many);
        Assert.Equal(50, (await PromotionCriterionCommand.GetPromotionCriterionAsync(many.Id)).MaximumItemQuantity);
        Assert.True(await PromotionCriterionCommand.DeletePromotionCriterionAsync(few.Id));
        // With true as the second argument, the deletion shows at once. The cached read at 220 has
        // to wait for the background refresh.
        Assert.Equal([many.Id], (await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account, true)).Select(c => c.Id));
        var cached = await ReadUntil(1, () => PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account));
        Assert.Equal([many.Id], cached.Select(c => c.Id));

        Assert.True(await PromotionCriterionCommand.DeletePromotionCriterionAsync(many.Id));
        // After the last criterion is deleted, the cached list must empty out.
        Assert.Empty(await ReadUntil(0, () => PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account)));
    }

    [Fact]
    public async Task The_cached_criteria_of_an_account_are_filtered_by_quantity_and_order_value()
    {
        var account = Seed.Account();
        var promotion = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Bulk" });
        var filter = new PromotionCriterionFilter { AccountId = account, PromotionId = promotion.Id, ItemOrderQuantity = 12 };
        // Before any criterion exists, the filter finds nothing.
        Assert.Empty(await PromotionCriterionCommand.GetPromotionCriteriaAsync(filter));

        var criterion = await PromotionCriterionCommand.CreatePromotionCriterion(new()
            { AccountId = account, PromotionId = promotion.Id, MinimumItemQuantity = 10, MaximumItemQuantity = 20, MaximumOrderValue = 500 });
        Assert.Equal([criterion.Id], (await ReadUntil(1, () => PromotionCriterionCommand.GetPromotionCriteriaAsync(filter))).Select(c => c.Id));
        filter.OrderValue = 600;
        // An order value of 600 is above MaximumOrderValue 500, so the same criterion is filtered
        // out.
        Assert.Empty(await PromotionCriterionCommand.GetPromotionCriteriaAsync(filter));
    }
}

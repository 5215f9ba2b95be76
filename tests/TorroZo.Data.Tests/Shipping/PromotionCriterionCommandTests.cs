using TorroZo.Common.Promotions;
using TorroZo.Data.Promotions;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class PromotionCriterionCommandTests
{
    [Fact]
    public async Task Criteria_are_created_listed_by_promotion_and_account_changed_and_deleted()
    {
        var account = Seed.Account();
        var promotion = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Bulk" });
        var few = await PromotionCriterionCommand.CreatePromotionCriterion(new() { AccountId = account, PromotionId = promotion.Id, MaximumItemQuantity = 9 });
        var many = await PromotionCriterionCommand.CreatePromotionCriterion(new() { AccountId = account, PromotionId = promotion.Id, MaximumItemQuantity = 99 });

        var listed = await PromotionCriterionCommand.GetPromotionCriteriaAsync(new() { SkipCache = true, PromotionId = promotion.Id });
        Assert.Equal([(many.Id, account), (few.Id, account)], listed.Select(c => (c.Id, c.AccountId)));

        many.MaximumItemQuantity = 50;
        await PromotionCriterionCommand.UpdatePromotionCriterion(many);
        Assert.Equal(50, (await PromotionCriterionCommand.GetPromotionCriterionAsync(many.Id)).MaximumItemQuantity);
        Assert.True(await PromotionCriterionCommand.DeletePromotionCriterionAsync(few.Id));
        Assert.Equal([many.Id], (await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account, true)).Select(c => c.Id));
        PromotionCriterionCollection cached = null;
        for (var tries = 0; tries < 50 && cached?.Count != 1; tries++) // the account's cache is refreshed in the background
        {
            await Task.Delay(20);
            cached = await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account);
        }
        Assert.Equal([many.Id], cached.Select(c => c.Id));

        Assert.True(await PromotionCriterionCommand.DeletePromotionCriterionAsync(many.Id));
        for (var tries = 0; tries < 50 && cached?.Count != 0; tries++)
        {
            await Task.Delay(20);
            cached = await PromotionCriterionCommand.GetPromotionCriteriaByAccountAsync(account);
        }
        Assert.Empty(cached);
    }

    [Fact]
    public async Task The_cached_criteria_of_an_account_are_filtered_by_quantity_and_order_value()
    {
        var account = Seed.Account();
        var promotion = await PromotionCommand.CreatePromotion(new() { AccountId = account, Name = "Bulk" });
        var filter = new PromotionCriterionFilter { AccountId = account, PromotionId = promotion.Id, ItemOrderQuantity = 12 };
        Assert.Empty(await PromotionCriterionCommand.GetPromotionCriteriaAsync(filter));

        var criterion = await PromotionCriterionCommand.CreatePromotionCriterion(new()
            { AccountId = account, PromotionId = promotion.Id, MinimumItemQuantity = 10, MaximumItemQuantity = 20, MaximumOrderValue = 500 });
        PromotionCriterionCollection found = null;
        for (var tries = 0; tries < 50 && found?.Count != 1; tries++) // the account's cache is refreshed in the background
        {
            await Task.Delay(20);
            found = await PromotionCriterionCommand.GetPromotionCriteriaAsync(filter);
        }
        Assert.Equal([criterion.Id], found.Select(c => c.Id));
        filter.OrderValue = 600;
        Assert.Empty(await PromotionCriterionCommand.GetPromotionCriteriaAsync(filter));
    }
}

/*
 * Checks TaxCategoryCommand. Categories form a tree through ParentId. They are listed whole, by
 * parent or by keyword, renamed, and deleted together with their descendants. A deletion reaches
 * the cache in the background, so the cached read is polled until it shows the change.
 */
using TorroZo.Data.Taxes;

namespace TorroZo.Data.Tests.Shipping;

[Collection("db")]
public class TaxCategoryCommandTests
{
    [Fact]
    public async Task Categories_are_created_listed_by_parent_renamed_and_deleted_with_their_children()
    {
        var account = Seed.Account();
        var goods = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Goods" });
        var food = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Food", ParentId = goods.Id });
        var fruit = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Fruit", ParentId = food.Id });
        var books = await TaxCategoryCommand.CreateTaxCategoryAsync(new() { AccountId = account, Name = "Books" });

        // Without a parent, every category is listed, nested ones included.
        Assert.Equal([goods.Id, food.Id, fruit.Id, books.Id], (await TaxCategoryCommand.GetTaxCategoriesAsync(account)).Select(c => c.Id));
        // A parent id lists only direct children, so the grandchild Fruit is not returned.
        Assert.Equal([food.Id], (await TaxCategoryCommand.GetTaxCategoriesAsync(account, goods.Id)).Select(c => c.Id));

        food.Name = "Groceries";
        Assert.Equal("Groceries", (await TaxCategoryCommand.UpdateTaxCategoryAsync(food)).Name);
        // The keyword "grocer" in lower case matches the new name "Groceries".
        Assert.Equal([food.Id], (await TaxCategoryCommand.GetTaxCategoriesAsync(account, nameKeywords: "grocer")).Select(c => c.Id));

        Assert.True(await TaxCategoryCommand.DeleteTaxCategoryAsync(goods.Id));
        // Deleting Goods also removes Food and Fruit, so Books is the only active category left.
        Assert.Equal([books.Id],
            (await TaxCategoryCommand.GetTaxCategoriesAsync(account, categoryStatus: EntityStatus.Active)).Select(c => c.Id));
        // Polling starts from the category as it was created, which is not deleted, so at least
        // one read is made.
        var cached = fruit;
        // Polls at most 50 times at 20 ms each before asserting.
        for (var tries = 0; tries < 50 && cached.Status != EntityStatus.Deleted; tries++) // the cache is cleared in the background
        {
            await Task.Delay(20);
            cached = await TaxCategoryCommand.GetTaxCategoryAsync(fruit.Id);
        }
        Assert.Equal(EntityStatus.Deleted, cached.Status);
    }

    [Fact]
    public async Task A_category_with_an_id_or_without_account_is_refused()
    {
        // A category that already has an Id is not created and yields null.
        Assert.Null(await TaxCategoryCommand.CreateTaxCategoryAsync(new() { Id = 1, AccountId = Seed.Account() }));
        // Update returns null for a category with an Id but no account.
        Assert.Null(await TaxCategoryCommand.UpdateTaxCategoryAsync(new() { Id = 1 }));
        Assert.False(await TaxCategoryCommand.DeleteTaxCategoryAsync(0));
    }
}

/*
 * Checks a tree of sales channel categories inside one account. Categories are created under a
 * parent and listed as one parent's children. They are found by name, paged with a total count,
 * and moved to another parent. Deleting a category marks it and every descendant Deleted. Calls
 * lacking an account or id yield null, empty or false.
 */
using TorroZo.Common.Sales;
using TorroZo.Data.Sales;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class SalesChannelCategoryCommandTests
{
    [Fact]
    public async Task Categories_are_created_listed_under_their_parent_moved_and_deleted_with_their_children()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Task<SalesChannelCategory> Create(string name, long parent = 0) =>
            SalesChannelCategoryCommand.CreateSalesChannelCategoryAsync(new() { AccountId = account, Name = name, ParentId = parent });
        var retail = await Create("Retail");
        var shops = await Create("Shops", retail.Id);
        var kiosks = await Create("Kiosks", retail.Id);
        var stalls = await Create("Stalls", kiosks.Id);
        var web = await Create("Web");

        // The top category reports HasChild because two categories were created under it.
        Assert.True((await SalesChannelCategoryCommand.GetSalesChannelCategoryAsync(retail.Id, true)).HasChild);
        var children = await SalesChannelCategoryCommand.GetSalesChannelCategoriesAsync(account, retail.Id);
        // Only direct children are listed, in creation order. The grandchild under the second
        // child is not among them.
        Assert.Equal([shops.Id, kiosks.Id], children.Select(c => c.Id));
        // Name search matches part of a name regardless of case.
        Assert.Equal([kiosks.Id], (await SalesChannelCategoryCommand.GetSalesChannelCategoriesAsync(account, nameKeywords: "kio"))
            .Select(c => c.Id));
        // Page index 1 of size 2 is the third and fourth category in creation order, and the total
        // still counts all five.
        var page = await SalesChannelCategoryCommand.GetSalesChannelCategoriesAsync(account, pageSize: 2, pageIndex: 1);
        Assert.Equal([kiosks.Id, stalls.Id], page.Select(c => c.Id));
        Assert.Equal(5, page.TotalRecordsCount);

        // moved under "Web" and renamed: it keeps its own child, and "Web" now has one
        (kiosks.ParentId, kiosks.Name) = (web.Id, "Booths");
        // The update returns the moved category with its child flag still true.
        var moved = await SalesChannelCategoryCommand.UpdateSalesChannelCategoryAsync(kiosks);
        Assert.Equal(("Booths", web.Id, true), (moved.Name, moved.ParentId, moved.HasChild));
        // The new parent now reports a child too.
        Assert.True((await SalesChannelCategoryCommand.GetSalesChannelCategoryAsync(web.Id, true)).HasChild);

        // Deleting the new parent cascades to the moved category and to its child.
        Assert.True(await SalesChannelCategoryCommand.DeleteSalesChannelCategoryAsync(web.Id));
        var active = await SalesChannelCategoryCommand.GetSalesChannelCategoriesAsync(account, categoryStatus: EntityStatus.Active);
        // Only the untouched first branch stays Active.
        Assert.Equal([retail.Id, shops.Id], active.Select(c => c.Id));
        Assert.Equal(EntityStatus.Deleted, (await SalesChannelCategoryCommand.GetSalesChannelCategoryAsync(stalls.Id, true)).Status);
        Assert.Equal(EntityStatus.Deleted, (await SalesChannelCategoryCommand.GetSalesChannelCategoryAsync(kiosks.Id)).Status);
        Assert.Equal(EntityStatus.Deleted, (await SalesChannelCategoryCommand.GetSalesChannelCategoryAsync(stalls.Id)).Status);
    }

    [Fact]
    public async Task Missing_account_or_id_gets_nothing()
    {
        Assert.Empty(await SalesChannelCategoryCommand.GetSalesChannelCategoriesAsync(0));
        // Each of these calls returns null, empty or false instead of throwing.
        Assert.Null(await SalesChannelCategoryCommand.CreateSalesChannelCategoryAsync(new() { Id = 3, AccountId = 1 }));
        Assert.Null(await SalesChannelCategoryCommand.UpdateSalesChannelCategoryAsync(new() { Id = 3 }));
        Assert.False(await SalesChannelCategoryCommand.DeleteSalesChannelCategoryAsync(0));
    }
}

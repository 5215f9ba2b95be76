/*
 * Runs EntityCategoryCommand on categories owned by an entity, such as a site's post categories or
 * an account's customer groups, and also runs the inventory location and navigation item commands.
 * Random account, site and customer ids keep each test's rows apart. Categories form a tree
 * through ParentId. Listing is by parent, and deleting a parent marks its children Deleted. A
 * customer's group links are replaced as a whole set, and incomplete categories come back as null.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Inventory;
using TorroZo.Common.Sites;
using TorroZo.Data.Entities;
using TorroZo.Data.Inventory;
using TorroZo.Data.Sites;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class EntityCategoryCommandTests
{
    [Fact]
    public async Task Post_categories_of_a_site_are_listed_by_parent_renamed_and_deleted_with_their_children()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        // ParentId 0 makes a top-level category, and a listing with no parent returns only
        // top-level ones, so local is left out.
        EntityCategory NewCategory(string name, long parent = 0) => new()
            { AccountId = account, Name = name, EntityType = EntityType.Post, EntityId = site, ParentId = parent };
        var news = await EntityCategoryCommand.CreateEntityCategoryAsync(NewCategory("news"));
        var blog = await EntityCategoryCommand.CreateEntityCategoryAsync(NewCategory("blog"));
        var local = await EntityCategoryCommand.CreateEntityCategoryAsync(NewCategory("local", news.Id));

        // Sorting the ids and comparing them with news, blog relies on ids growing in creation
        // order.
        Assert.Equal([news.Id, blog.Id],
            (await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Post, account, site)).Select(c => c.Id).Order());
        Assert.Equal([local.Id],
            (await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Post, account, site, news.Id)).Select(c => c.Id));

        blog.Name = "journal";
        Assert.Equal("journal", (await EntityCategoryCommand.UpdateEntityCategoryAsync(blog)).Name);
        // Deleting news cascades to its child: local is still readable but has status Deleted.
        Assert.True(await EntityCategoryCommand.DeleteEntityCategoryAsync(news.Id));
        Assert.Equal(EntityStatus.Deleted, (await EntityCategoryCommand.GetEntityCategoryAsync(local.Id)).Status);
        // Filtering by Active leaves only blog, since news and its child are both Deleted.
        Assert.Equal([blog.Id], (await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Post, account, site,
            categoryStatus: EntityStatus.Active)).Select(c => c.Id));
    }

    [Fact]
    public async Task The_groups_of_a_customer_are_replaced()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        var groups = new List<EntityCategory>();
        foreach (var name in new[] { "retail", "wholesale", "staff" })
            groups.Add(await EntityCategoryCommand.CreateEntityCategoryAsync(new EntityCategory
                { AccountId = account, Name = name, EntityType = EntityType.AccountCustomerGroup, EntityId = account }));
        // Give replaces the customer's whole set of group links with the given groups and returns
        // the groups the customer then belongs to.
        Task<EntityCategoryCollection> Give(params EntityCategory[] given) =>
            EntityCategoryCommand.UpdateEntityCategoryByAssociationsAsync(account, EntityType.AccountCustomerGroup, account,
                EntityType.Customer, customer,
                given.Select(g => new EntityCategoryAssociation { EntityId = customer, EntityCategoryId = g.Id }).ToList());

        await Give(groups[0], groups[1]);
        // The first Give linked groups 0 and 1; this one drops 0, keeps 1 and adds 2, so exactly 1
        // and 2 remain.
        Assert.Equal([groups[1].Id, groups[2].Id], (await Give(groups[1], groups[2])).Select(g => g.Id).Order());
        // Listing by the customer with owner type AccountCustomerGroup reads the stored links
        // back, and they must match what Give returned.
        var read = await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Customer, account, customer,
            ownerEntityType: EntityType.AccountCustomerGroup);
        Assert.Equal([groups[1].Id, groups[2].Id], read.Select(g => g.Id).Order());
    }

    [Fact]
    public async Task A_customer_given_a_subgroup_is_linked_once_and_unlinked_when_it_is_replaced()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var customer = Random.Shared.NextInt64(1, long.MaxValue);
        EntityCategory NewGroup(string name, long parent = 0) => new()
            { AccountId = account, Name = name, EntityType = EntityType.AccountCustomerGroup, EntityId = account, ParentId = parent };
        var retail = await EntityCategoryCommand.CreateEntityCategoryAsync(NewGroup("retail"));
        var vip = await EntityCategoryCommand.CreateEntityCategoryAsync(NewGroup("vip", retail.Id));
        Task<EntityCategoryCollection> Give(EntityCategory given) =>
            EntityCategoryCommand.UpdateEntityCategoryByAssociationsAsync(account, EntityType.AccountCustomerGroup, account,
                EntityType.Customer, customer, [new EntityCategoryAssociation { EntityId = customer, EntityCategoryId = given.Id }]);

        // Giving the same subgroup twice must not add a second link row.
        await Give(vip);
        await Give(vip);
        // Counts the customer's link rows straight from the table with SQL.
        using (var db = new DbCentre())
            Assert.Equal(1, await db.ExecuteScalarAsync<int>(
                "select count(*) from EntityCategories_Customer where EntityId = @customer", new { customer }));
        // Replacing vip with its parent retail returns only retail.
        Assert.Equal([retail.Id], (await Give(retail)).Select(g => g.Id));
        // No groups are listed under parent retail for this customer, so the vip link was removed
        // rather than kept beside retail.
        Assert.Empty(await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Customer, account, customer, retail.Id,
            ownerEntityType: EntityType.AccountCustomerGroup));
    }

    [Fact]
    public async Task Reading_categories_through_a_callers_database_leaves_its_transaction_going()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var news = await EntityCategoryCommand.CreateEntityCategoryAsync(new EntityCategory
            { AccountId = account, Name = "news", EntityType = EntityType.Post, EntityId = site });

        // The caller's connection and open transaction are passed as existingDb. The read must run
        // on them and leave the transaction open, or the Commit after it fails.
        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        Assert.Equal([news.Id], (await EntityCategoryCommand.GetEntityCategoriesAsync(EntityType.Post, account, site,
            existingDb: db)).Select(c => c.Id));
        transaction.Commit();
    }

    [Fact]
    public async Task Inventory_locations_and_navigation_items_are_made_moved_and_deleted_through_the_category_calls()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        // Locations use the account as both the owner entity type and the owner id, and ParentId
        // nests a shelf inside a store.
        InventoryLocation NewLocation(string code, long parent = 0) => new()
            { AccountId = account, EntityId = account, EntityType = EntityType.Account, Name = code, LocationCode = code, ParentId = parent };
        var store = await InventoryLocationCommand.CreateInventoryLocationAsync(NewLocation("S"));
        var shelf = await InventoryLocationCommand.CreateInventoryLocationAsync(NewLocation("S1", store.Id));
        shelf.LocationCode = "S2";
        Assert.Equal("S2", (await InventoryLocationCommand.UpdateInventoryLocationAsync(shelf)).LocationCode);
        // Deleting the store cascades to the shelf as status Deleted, the same as category
        // deletion.
        Assert.True(await InventoryLocationCommand.DeleteInventoryLocationAsync(store.Id));
        Assert.Equal(EntityStatus.Deleted, (await InventoryLocationCommand.GetInventoryLocationAsync(shelf.Id)).Status);

        // A navigation item for a random site only has to be created without being refused.
        Assert.NotNull(await OSiteNavigationItemCommand.CreateNavigationItemAsync(new OSiteNavigationItem
            { AccountId = account, EntityId = Random.Shared.NextInt64(1, long.MaxValue), EntityType = EntityType.Site, Name = "home" }));
    }

    [Fact]
    public async Task A_category_without_type_entity_or_account_is_refused()
    {
        // Null comes back for a missing EntityType, then for a missing EntityId, and an update
        // lacking account and type is refused the same way; none of these throw.
        Assert.Null(await EntityCategoryCommand.CreateEntityCategoryAsync(new EntityCategory { AccountId = 1, Name = "x" }));
        Assert.Null(await EntityCategoryCommand.CreateEntityCategoryAsync(new EntityCategory
            { AccountId = 1, Name = "x", EntityType = EntityType.Post }));
        Assert.Null(await EntityCategoryCommand.UpdateEntityCategoryAsync(new EntityCategory { Id = 1, Name = "x" }));
    }
}

/*
 * Runs EntityFieldGroupCommand. A custom entity's field groups are listed by name, renamed and
 * deleted, and deleting a group detaches its fields instead of removing them. Website settings
 * groups from account 1 are visible to other accounts, and a support request group without an
 * account throws TorroZoSecurityException.
 */
using TorroZo.Common.Entities;
using TorroZo.Data.Entities;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class EntityFieldGroupCommandTests
{
    [Fact]
    public async Task Groups_of_a_custom_entity_are_listed_renamed_and_deleted_freeing_their_fields()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var entity = Random.Shared.NextInt64(1, long.MaxValue);
        EntityFieldGroup NewGroup(string name) => new()
            { AccountId = account, Name = name, EntityType = EntityType.CustomEntity, EntityId = entity };
        // "b" is created before "a", yet the list returns "a" first, so groups are ordered by
        // name.
        var first = await EntityFieldGroupCommand.CreateGroupAsync(NewGroup("b"));
        var second = await EntityFieldGroupCommand.CreateGroupAsync(NewGroup("a"));
        var field = await EntityFieldCommand.CreateFieldAsync(new EntityField
            { AccountId = account, Name = "f", FieldEntityType = EntityType.CustomEntity, FieldGroupId = first.Id });

        var groups = await EntityFieldGroupCommand.GetGroupsAsync(0, 0, EntityType.CustomEntity, account, entity);
        Assert.Equal([second.Id, first.Id], groups.Select(g => g.Id));

        first.Name = "c";
        Assert.Equal("c", (await EntityFieldGroupCommand.UpdateGroupAsync(first)).Name);
        // Deleting the group keeps its field but resets FieldGroupId to 0. The field is read with
        // skipCache so that an older cached copy cannot hide the change.
        Assert.True(await EntityFieldGroupCommand.DeleteGroupAsync(first.Id));
        Assert.Equal([second.Id],
            (await EntityFieldGroupCommand.GetGroupsAsync(0, 0, EntityType.CustomEntity, account, entity)).Select(g => g.Id));
        Assert.Equal(0, (await EntityFieldCommand.GetFieldAsync(field.Id, skipCache: true)).FieldGroupId);
    }

    [Fact]
    public async Task Website_settings_groups_are_made_by_the_platform_account_for_all_accounts()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        // The group is created by account 1 for a random site, yet account 5 finds it when asking
        // with entity id 0.
        var group = await EntityFieldGroupCommand.CreateGroupAsync(new EntityFieldGroup
            { AccountId = 1, Name = "g", EntityType = EntityType.WebsiteSettings, EntityId = site });
        Assert.Contains(group.Id,
            (await EntityFieldGroupCommand.GetGroupsAsync(0, 0, EntityType.WebsiteSettings, 5, 0)).Select(g => g.Id));
    }

    [Fact]
    public async Task A_support_request_group_without_account_is_refused()
    {
        // A support request group needs an account id; without one the create throws rather than
        // returning null.
        await Assert.ThrowsAsync<TorroZoSecurityException>(() => EntityFieldGroupCommand.CreateGroupAsync(
            new EntityFieldGroup { Name = "g", EntityType = EntityType.SupportRequest }));
    }
}

/*
 * Runs EntityFieldCommand: paging a custom entity's fields, filtering them by alias, type and
 * mandatory flag, and the account rules for site setting fields. A site field created by account 1
 * is stored under account 0 and listed for any account. A site field from account 2, or an account
 * field without an account id, throws TorroZoSecurityException. An account field without a name
 * returns null.
 */
using TorroZo.Common.Entities;
using TorroZo.Data.Entities;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class EntityFieldCommandTests
{
    [Fact]
    public async Task Fields_of_a_custom_entity_are_paged_renamed_and_archived()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var entity = Random.Shared.NextInt64(1, long.MaxValue);
        var fields = new List<EntityField>();
        foreach (var name in new[] { "a", "b", "c" })
            fields.Add(await EntityFieldCommand.CreateFieldAsync(new EntityField
                { AccountId = account, Name = name, FieldEntityType = EntityType.CustomEntity, EntityId = entity }));

        // Pages are zero-based. With three fields and a page size of 2, page 0 holds a and b and
        // page 1 holds c. TotalRecordsCount still counts all three.
        var first = await EntityFieldCommand.GetFieldsAsync(0, 2, EntityType.CustomEntity, account, fieldEntityId: entity);
        var second = await EntityFieldCommand.GetFieldsAsync(1, 2, EntityType.CustomEntity, account, fieldEntityId: entity);
        Assert.Equal(fields.Select(f => f.Id), first.Concat(second).Select(f => f.Id));
        Assert.Equal(3, second.TotalRecordsCount);

        fields[0].Name = "d";
        Assert.Equal("d", (await EntityFieldCommand.UpdateFieldAsync(fields[0])).Name);
        Assert.True(await EntityFieldCommand.DeleteFieldAsync(fields[1].Id));
        // Page size 0 returns every field. After renaming a to d and deleting b, the order is c
        // then d, so the list follows names, not creation order.
        var left = await EntityFieldCommand.GetFieldsAsync(0, 0, EntityType.CustomEntity, account, fieldEntityId: entity);
        Assert.Equal([fields[2].Id, fields[0].Id], left.Select(f => f.Id));
    }

    [Fact]
    public async Task Fields_are_found_by_alias_type_and_mandatory_flag_in_their_order()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Task<EntityField> Create(string alias, EntityFieldType type, bool mandatory, int order) =>
            EntityFieldCommand.CreateFieldAsync(new EntityField { AccountId = account, Name = alias, Alias = alias,
                FieldType = type, IsMandatory = mandatory, SortOrder = order, FieldEntityType = EntityType.CustomEntity });
        var title = await Create("page-title", EntityFieldType.Text, true, 1);
        var body = await Create("page-body", EntityFieldType.RichText, false, 2);
        // The alias "page-" matches both fields, and the results come in SortOrder, title (1)
        // before body (2).
        Task<EntityFieldCollection> Find(EntityFieldType? type = null, bool? mandatory = null) =>
            EntityFieldCommand.GetFieldsAsync(0, 0, EntityType.CustomEntity, account, type, fieldAlias: "page-", isMandatory: mandatory);
        Assert.Equal([title.Id, body.Id], (await Find()).Select(f => f.Id));
        Assert.Equal([body.Id], (await Find(mandatory: false)).Select(f => f.Id));
        // A type filter of Text keeps only title, which is the only Text field.
        Assert.Equal([title.Id], (await Find(EntityFieldType.Text)).Select(f => f.Id));
    }

    [Fact]
    public async Task Site_setting_fields_are_made_by_the_platform_account_for_all_accounts()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var name = Guid.NewGuid().ToString();
        var field = await EntityFieldCommand.CreateFieldAsync(new EntityField
            { AccountId = 1, Name = name, FieldEntityType = EntityType.Site, EntityId = site });
        // The field was sent with AccountId 1 but is saved under account 0.
        Assert.Equal(0, field.AccountId);
        Assert.Contains(field.Id, (await EntityFieldCommand.GetFieldsAsync(0, 0, EntityType.Site)).Select(f => f.Id));
        // Account 5 also sees the site field, because account 0 fields are shared.
        Assert.Contains(field.Id, (await EntityFieldCommand.GetFieldsAsync(0, 0, EntityType.Site, 5)).Select(f => f.Id));

        // A site field from an account other than 1, or an account field with no account id,
        // throws instead of returning null.
        await Assert.ThrowsAsync<TorroZoSecurityException>(() => EntityFieldCommand.CreateFieldAsync(new EntityField
            { AccountId = 2, Name = name, FieldEntityType = EntityType.Site }));
        await Assert.ThrowsAsync<TorroZoSecurityException>(() => EntityFieldCommand.CreateFieldAsync(new EntityField
            { Name = name, FieldEntityType = EntityType.Account }));
        // An account field with an account id but no name is refused with null rather than an
        // exception.
        Assert.Null(await EntityFieldCommand.CreateFieldAsync(new EntityField { AccountId = 2, FieldEntityType = EntityType.Account }));
    }
}

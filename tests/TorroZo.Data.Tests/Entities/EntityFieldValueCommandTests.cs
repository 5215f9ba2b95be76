/*
 * Runs EntityFieldValueCommand. Values are created, batch updated or created, listed and deleted
 * for sites, and theme values are looked up by theme and template. Fields come from NewField under
 * account 1, and every read passes skipCache so the database answers rather than a cached index. A
 * value without a field returns null, while one without an entity id throws
 * TorroZoSecurityException.
 */
using TorroZo.Common.Entities;
using TorroZo.Data.Entities;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class EntityFieldValueCommandTests
{
    /// <summary>
    /// Each field gets a fresh GUID name, so fields from repeated runs never clash.
    /// </summary>
    private static async Task<EntityField> NewField(EntityType type, long entityId = 0) =>
        await EntityFieldCommand.CreateFieldAsync(new EntityField
            { AccountId = 1, Name = Guid.NewGuid().ToString(), FieldEntityType = type, EntityId = entityId });

    [Fact]
    public async Task Values_of_a_site_are_created_listed_updated_and_deleted()
    {
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var (title, footer) = (await NewField(EntityType.Site), await NewField(EntityType.Site));
        var titleValue = await EntityFieldValueCommand.CreateValueAsync(new EntityFieldValue
            { EntityFieldId = title.Id, EntityType = EntityType.Site, EntityId = site });

        // The entry that has an Id is updated (its type becomes RichText) and the one without an
        // Id is created; both are returned.
        var saved = await EntityFieldValueCommand.UpdateOrCreateValuesAsync([
            new EntityFieldValue { Id = titleValue.Id, EntityFieldId = title.Id, EntityType = EntityType.Site, EntityId = site, EntityFieldType = EntityFieldType.RichText },
            new EntityFieldValue { EntityFieldId = footer.Id, EntityType = EntityType.Site, EntityId = site }
        ]);
        Assert.Equal(EntityFieldType.RichText, saved.Single(v => v.Id == titleValue.Id).EntityFieldType);

        var values = await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Site, entityId: site, skipCache: true);
        Assert.Equal(saved.Select(v => v.Id).Order(), values.Select(v => v.Id).Order());
        // Account 5 gets the same number of the site's values as the unfiltered read, since site
        // setting fields are shared.
        Assert.Equal(values.Count, (await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Site, 5, site, skipCache: true)).Count);
        Assert.True(await EntityFieldValueCommand.DeleteValueAsync(titleValue.Id));
        // Once the title value is deleted, only the footer field's value remains for the site.
        Assert.Equal([footer.Id],
            (await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Site, entityId: site, skipCache: true)).Select(v => v.EntityFieldId));
    }

    [Fact]
    public async Task Theme_values_are_found_by_theme_and_template_and_updated()
    {
        var (theme, template) = (Random.Shared.NextInt64(1, long.MaxValue), Random.Shared.NextInt64(1, long.MaxValue));
        // The theme field's EntityId is the template id, which ties the field to that template.
        var field = await NewField(EntityType.SiteTheme, template);
        var value = await EntityFieldValueCommand.CreateValueAsync(new EntityFieldValue
            { EntityFieldId = field.Id, EntityType = EntityType.SiteTheme, EntityId = theme, CustomEntityId = template });

        // Values are stored as SiteTheme but read as Theme, with the theme as entityId and the
        // template as customEntityId.
        var values = await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Theme, entityId: theme,
            customEntityId: template, skipCache: true);
        Assert.Equal([value.Id], values.Select(v => v.Id));
        // A neighbouring theme id with the same template finds nothing, so the filter really
        // applies to the theme.
        Assert.Empty(await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Theme, entityId: theme + 1,
            customEntityId: template, skipCache: true));

        var updated = await EntityFieldValueCommand.UpdateValueAsync(new EntityFieldValue
        {
            Id = value.Id, EntityFieldId = field.Id, EntityFieldType = EntityFieldType.RichText, EntityType = EntityType.SiteTheme,
            EntityId = theme, CustomEntityId = template
        });
        // The update result may be null, hence the null-conditional read.
        Assert.Equal(EntityFieldType.RichText, updated?.EntityFieldType);
        Assert.Equal([value.Id], (await EntityFieldValueCommand.GetValuesAsync(0, 0, EntityType.Theme, entityId: theme,
            customEntityId: template, skipCache: true)).Select(v => v.Id));
    }

    [Fact]
    public async Task A_value_without_field_or_entity_is_refused()
    {
        Assert.Null(await EntityFieldValueCommand.CreateValueAsync(new EntityFieldValue { EntityType = EntityType.Site, EntityId = 1 }));
        await Assert.ThrowsAsync<TorroZoSecurityException>(() =>
            EntityFieldValueCommand.CreateValueAsync(new EntityFieldValue { EntityFieldId = 1, EntityType = EntityType.Site }));
    }
}

/*
 * Checks that custom entities are listed by account, type and owner, updated and deleted. It also
 * checks that specification links and product variants are listed apart, and that an entity
 * without a name is refused. GetCustomEntitiesAsync is called here with two leading zeros, then a
 * type or null, an account id and an owner id, with 0 passed for the ids a call does not filter
 * on.
 */
using TorroZo.Common.Entities;
using TorroZo.Data.Entities;

namespace TorroZo.Data.Tests.Entities;

[Collection("db")]
public class CustomEntityCommandTests
{
    [Fact]
    public async Task Custom_entities_are_listed_by_account_type_and_owner_renamed_and_deactivated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var owner = Random.Shared.NextInt64(1, long.MaxValue);
        var general = await CustomEntityCommand.CreateCustomEntityAsync(new CustomEntity
            { AccountId = account, Name = "b", CustomEntityType = CustomEntityType.General, Status = EntityStatus.Active });
        var specification = await CustomEntityCommand.CreateCustomEntityAsync(new CustomEntity
        {
            AccountId = account, Name = "a", CustomEntityType = CustomEntityType.ProductSpecificationLink,
            OwnerId = owner, Status = EntityStatus.Active
        });

        var all = await CustomEntityCommand.GetCustomEntitiesAsync(0, 0, null, account, 0);
        // Both entities of the account are listed, "a" before "b", when no type or owner is given.
        Assert.Equal([specification.Id, general.Id], all.Select(e => e.Id));
        // The specification link is found by its type and owner without an account id.
        var owned = await CustomEntityCommand.GetCustomEntitiesAsync(0, 0, CustomEntityType.ProductSpecificationLink, 0, owner);
        Assert.Equal([specification.Id], owned.Select(e => e.Id));
        // The owner alone, with no type, finds nothing, even though the specification link has
        // that owner.
        Assert.Empty(await CustomEntityCommand.GetCustomEntitiesAsync(0, 0, null, 0, owner));

        general.Name = "c";
        Assert.Equal("c", (await CustomEntityCommand.UpdateCustomEntityAsync(general)).Name);
        // The delete reports true, and the listing afterwards holds only the general entity.
        Assert.True(await CustomEntityCommand.DeleteCustomEntityAsync(specification.Id));
        Assert.Equal([general.Id], (await CustomEntityCommand.GetCustomEntitiesAsync(0, 0, null, account, 0)).Select(e => e.Id));
    }

    [Fact]
    public async Task Specification_templates_and_product_variants_are_listed_apart()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        Task<CustomEntity> Create(CustomEntityType type) => CustomEntityCommand.CreateCustomEntityAsync(new CustomEntity
            { AccountId = account, Name = type.ToString(), CustomEntityType = type, OwnerId = account, Status = EntityStatus.Active });
        var specification = await Create(CustomEntityType.ProductSpecificationLink);
        var variant = await Create(CustomEntityType.ProductVariant);

        // The type filter keeps each type to its own list, even though both entities share the
        // account and the owner.
        Assert.Equal([specification.Id], (await CustomEntityCommand.GetCustomEntitiesAsync(0, 0,
            CustomEntityType.ProductSpecificationLink, account, 0)).Select(e => e.Id));
        Assert.Equal([variant.Id], (await CustomEntityCommand.GetCustomEntitiesAsync(0, 0,
            CustomEntityType.ProductVariant, account, 0)).Select(e => e.Id));
    }

    [Fact]
    public async Task A_custom_entity_without_name_is_refused()
    {
        // Without a name, creation returns null instead of throwing. A listing with no type and
        // every id at 0 is empty.
        Assert.Null(await CustomEntityCommand.CreateCustomEntityAsync(new CustomEntity { AccountId = 1 }));
        Assert.Empty(await CustomEntityCommand.GetCustomEntitiesAsync(0, 0, null, 0, 0));
    }
}

namespace TorroZo.Common.Entities;

// A row of EntityCategories_Language: a category in a language, translated from the original category.
public class EntityCategoryLanguageAssociation : BaseEntity
{
    public long EntityCategoryId { get; set; }
    public long OriginalEntityCategoryId { get; set; }
    public long LanguageId { get; set; }
}

public class EntityCategoryLanguageAssociationCollection : BaseEntityCollection<EntityCategoryLanguageAssociation>
{
}

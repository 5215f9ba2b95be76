/*
 * A custom field that an account defines for an entity type, the kinds of value it can hold, and a
 * collection of fields.
 */
namespace TorroZo.Common.Entities;

public class EntityField : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
    public string Alias { get; set; }
    public EntityType FieldEntityType { get; set; }
    /// <summary>
    /// Text is 0, so a field whose type was never set reads as Text.
    /// </summary>
    public EntityFieldType FieldType { get; set; }
    public long FieldGroupId { get; set; }
    public string FieldGroupName { get; set; }
    public bool IsMandatory { get; set; }
    public int SortOrder { get; set; }
    public long EntityId { get; set; }
    public long CustomEntityId { get; set; }
    public CustomEntityType CustomEntityType { get; set; }
    public long ClonedFromFieldId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public class EntityFieldCollection : BaseEntityCollection<EntityField>
{
}

public enum EntityFieldType
{
    Text,
    TextArea,
    RichText,
    Number,
    Json,
    ObjectData
}
